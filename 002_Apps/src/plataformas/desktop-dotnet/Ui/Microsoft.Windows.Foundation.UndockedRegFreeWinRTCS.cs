#pragma warning disable // Disable all warnings.

#nullable disable

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
       [System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
       internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}

#nullable restore
#pragma warning restore // restore all warnings.
