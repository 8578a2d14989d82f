using System;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using WebSocketSharp.Net;

namespace Plugins.Mac
{
    /// <summary>
    /// Message received from the browser. Newtonsoft.Json maps the JSON fields to these properties
    /// by name.
    /// </summary>
    public class BrowserMessage
    {
        #region Properties

        public string ProcessName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public Boolean IsPrivate { get; set; }

        #endregion
    }
}
