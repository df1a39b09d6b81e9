using System.Runtime.InteropServices;

namespace CosmicTranscriber.Utilities;

public static partial class WindowsSecurity
{
    /// <summary>
    /// The shell's ShellWindows collection; creating it asks COM for the running Explorer's.
    /// </summary>
    [ComImport]
    [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
    private class ShellWindowsClass
    {
    }

    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDispatch
    {
    }
}
