// Stand-in for UIAutomationClient's AutomationElement, compiled into the console off Windows
// only: Mono has no UI Automation. FromHandle gives an element for the window handle.
namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        private AutomationElement(IntPtr handle)
        {
            NativeWindowHandle = handle;
        }

        public IntPtr NativeWindowHandle { get; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                throw new ArgumentException("hwnd");
            }
            return new AutomationElement(hwnd);
        }
    }
}
