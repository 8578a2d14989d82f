using System;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.EventStores;
using Finkit.ManicTime.Shared.ExtensionMethods;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.StartupServices;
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
