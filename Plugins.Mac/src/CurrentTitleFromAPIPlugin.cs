using System;
using Foundation;
using CoreFoundation;
using ObjCRuntime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Plugins.Mac
{
    /// <summary>
    /// Uses CGWindowListCopyWindowInfo to get the window title.
    /// </summary>
    public class CurrentTitleFromAPIPlugin
    {
        /// <summary>
        /// Windows come back front to back. Only the first window on layer 0 that has a name is
        /// examined, so the result is that window's title if its owner matches processName, and
        /// null otherwise.
        /// </summary>
        public static string GetTitle(string processName)
        {
            using (new NSAutoreleasePool())
            {
                IntPtr ptr = IntPtr.Zero;
                try
                {
                    // The list is a copied Core Foundation object and must be released in the
                    // finally block, even when the loop returns early.
                    ptr = FoundationFunctions.CGWindowListCopyWindowInfo(FoundationFunctions.WindowListOption.kCGWindowListOptionOnScreenOnly | FoundationFunctions.WindowListOption.kCGWindowListExcludeDesktopElements, 0);
                    using (var windowList = ObjCRuntime.Runtime.GetNSObject<NSArray>(ptr))
                    {

                        for (uint j = 0; j < windowList.Count; j++)
                        {
                            using (var dic = ObjCRuntime.Runtime.GetNSObject<NSDictionary>(windowList.ValueAt(j)))
                            {
                                // Layers above 0 hold menus, the dock and overlays rather than
                                // ordinary application windows, so they are skipped.
                                if ((dic["kCGWindowLayer"] as NSNumber).Int32Value > 0)
                                {
                                    continue;
                                }
                                if (dic["kCGWindowName"] == null)
                                {
                                    continue;
                                }
                                string value = dic["kCGWindowName"].ToString();
                                string windowOwnerName = dic["kCGWindowOwnerName"].ToString();

                                if (!string.IsNullOrEmpty(value) && windowOwnerName == processName)
                                {
                                    return value;
                                }
                                return null;
                            }
                        }

                    }

                    return null;
                }
                finally
                {
                    FoundationFunctions.Release(ptr);
                }
            }
        }
    }
}
