using System;
using CoreFoundation;
using Oblatix.ManicTime.Shared.Logging;
using Foundation;
using ObjCRuntime;

namespace Plugins.Mac
{
    /// <summary>
    /// Uses AXUIElementCopyAttribute... API functions to get the current window title.
    /// </summary>
    public class CurrentTitleFromAPI2Plugin
    {
        /// <summary>
        /// Asks the accessibility API for the focused window of process pId and returns its title,
        /// or null if any step yields nothing. Errors are logged rather than thrown.
        /// </summary>
        public static string GetTitle(int pId)
        {
            IntPtr ptrwin = System.IntPtr.Zero, ptrtitle = System.IntPtr.Zero;
            using (new NSAutoreleasePool())
            {
                IntPtr ptrapp = System.IntPtr.Zero;
                try
                {
                    ptrapp = FoundationFunctions.AXUIElementCreateApplication(pId);
                    FoundationFunctions.AXUIElementCopyAttributeValue(ptrapp, FoundationFunctions.FocusedWindowConst.Handle, out ptrwin);
                    if (ptrwin != System.IntPtr.Zero)
                    {
                        FoundationFunctions.AXUIElementCopyAttributeValue(ptrwin, FoundationFunctions.TitleConst.Handle, out ptrtitle);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // The window and application elements are released here, the title below once
                    // the CFString wrapper holds its own reference to it.
                    if (ptrwin != System.IntPtr.Zero)
                    {
                        FoundationFunctions.Release(ptrwin);
                    }
                    if (ptrapp != System.IntPtr.Zero)
                    {
                        FoundationFunctions.Release(ptrapp);
                    }
                }

                if (ptrtitle != System.IntPtr.Zero)
                {
                    using (var title = new CFString(ptrtitle))
                    {
                        FoundationFunctions.Release(ptrtitle);
                        return title.ToString();
                    }
                }
                return null;
            }
        }
    }
}
