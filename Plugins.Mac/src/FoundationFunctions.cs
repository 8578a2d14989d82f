using System;
using System.Runtime.InteropServices;
using Foundation;

namespace Plugins.Mac
{
    /// <summary>
    /// P/Invoke declarations for the accessibility, window list, input and Core Foundation functions.
    /// </summary>
    public static class FoundationFunctions
    {
        #region Constants

        private const string ApplicationServicesLibrary = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
        private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        public static readonly NSString FocusedWindowConst;
        public static readonly NSString TitleConst;

        /// <summary>
        /// An explicit static constructor sets the constants before the first P/Invoke of this class.
        /// </summary>
        static FoundationFunctions()
        {
            FocusedWindowConst = new NSString("AXFocusedWindow");
            TitleConst = new NSString("AXTitle");
        }

        #endregion

        #region Enums

        [Flags]
        public enum WindowListOption : uint
        {
            kCGWindowListOptionOnScreenOnly = 1,
            kCGWindowListExcludeDesktopElements = 16
        }

        public enum CGEventSourceStateID : int
        {
            kCGEventSourceStateCombinedSessionState = 0
        }

        /// <summary>
        /// The CGEventType values that count as user input.
        /// </summary>
        public enum InputType : uint
        {
            kCGEventLeftMouseDown = 1,
            kCGEventRightMouseDown = 3,
            kCGEventMouseMoved = 5,
            kCGEventLeftMouseDragged = 6,
            kCGEventRightMouseDragged = 7,
            kCGEventKeyDown = 10,
            kCGEventFlagsChanged = 12,
            kCGEventScrollWheel = 22,
            kCGEventOtherMouseDown = 25
        }

        #endregion

        #region Functions

        [DllImport(ApplicationServicesLibrary)]
        public static extern IntPtr AXUIElementCreateApplication(int pid);

        /// <summary>
        /// Returns an AXError (0 on success); value is a +1 reference that the caller releases.
        /// </summary>
        [DllImport(ApplicationServicesLibrary)]
        public static extern int AXUIElementCopyAttributeValue(IntPtr element, IntPtr attribute, out IntPtr value);

        [DllImport(ApplicationServicesLibrary)]
        public static extern IntPtr CGWindowListCopyWindowInfo(WindowListOption option, uint relativeToWindow);

        [DllImport(ApplicationServicesLibrary)]
        public static extern double CGEventSourceSecondsSinceLastEventType(CGEventSourceStateID state, uint eventType);

        [DllImport(CoreFoundationLibrary)]
        private static extern void CFRelease(IntPtr handle);

        /// <summary>
        /// Ignores IntPtr.Zero, since CFRelease(NULL) crashes.
        /// </summary>
        public static void Release(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                CFRelease(handle);
            }
        }

        #endregion
    }
}
