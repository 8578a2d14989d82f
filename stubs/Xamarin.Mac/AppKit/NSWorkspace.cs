// Stand-in for the macOS SDK (AppKit.NSWorkspace, NSRunningApplication).
using Foundation;
using StandIn;

namespace AppKit
{
    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        private NSWorkspace()
        {
        }

        public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

        /// <summary>
        /// The state's "frontmostApplication", read on each call; null when it has none.
        /// </summary>
        public NSRunningApplication FrontmostApplication
        {
            get
            {
                var app = StandInState.Read()?["frontmostApplication"];
                if (app == null)
                {
                    return null;
                }
                var bundlePath = app["bundlePath"]?.GetValue<string>();
                return new NSRunningApplication(
                    app["name"]?.GetValue<string>(),
                    app["pid"]?.GetValue<int>() ?? 0,
                    bundlePath == null ? null : new NSUrl(bundlePath));
            }
        }
    }

    public class NSRunningApplication : NSObject
    {
        internal NSRunningApplication(string localizedName, int processIdentifier, NSUrl bundleUrl)
        {
            LocalizedName = localizedName;
            ProcessIdentifier = processIdentifier;
            BundleUrl = bundleUrl;
        }

        public string LocalizedName { get; }
        public int ProcessIdentifier { get; }
        public NSUrl BundleUrl { get; }
    }
}
