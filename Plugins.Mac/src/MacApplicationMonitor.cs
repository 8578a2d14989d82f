using AppKit;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Mac
{
    /// <summary>
    /// The frontmost application, its window title from the accessibility API or else the window
    /// list, and for a browser the page it last reported, unless that page is private.
    /// </summary>
    public class MacApplicationMonitor : IApplicationMonitor
    {
        private readonly BrowserWebSocketService _browserWebSocketService;

        public MacApplicationMonitor(BrowserWebSocketService browserWebSocketService)
        {
            _browserWebSocketService = browserWebSocketService;
        }

        public ActiveApplication GetActiveApplication()
        {
            var application = NSWorkspace.SharedWorkspace.FrontmostApplication;
            if (application == null)
            {
                return null;
            }

            var process = RunningProcess.GetProcess(application);
            var title = CurrentTitleFromAPI2Plugin.GetTitle(process.ProcessId) ?? CurrentTitleFromAPIPlugin.GetTitle(process.ProcessName);
            var message = _browserWebSocketService.GetLastMessage(process.ProcessName);
            var document = message == null || message.IsPrivate ? null : UrlHelper.GetDocumentInfoFromUrl(message.Url);

            return new ActiveApplication(process.GetActiveProcess(), title, document);
        }
    }
}
