/*
 * Detects and undoes forced elevation of the running executable, and can relaunch it through the
 * desktop shell. IsProcessElevated checks the administrators role, and
 * HasRunAsAdminCompatibilityFlag looks for a RUNASADMIN layer in the user and machine registry
 * entries for this executable's path and in the inherited __COMPAT_LAYER variable.
 * TryClearCurrentUserRunAsAdminCompatibilityFlag strips that token from the current-user entry
 * only. TryLaunchCurrentProcessFromExplorer walks from the shell window list to the desktop view's
 * shell automation object and asks it to start the executable. Failures are logged and returned
 * through results and out parameters.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace CosmicTranscriber.Utilities;

public static partial class WindowsSecurity
{
    /// <summary>
    /// Relative path for the writable HKEY_CURRENT_USER key; the two full paths below serve the
    /// Registry.GetValue lookups.
    /// </summary>
    private const string CompatibilityLayersSubKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string UserCompatibilityLayersKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string MachineCompatibilityLayersKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Values for FindWindowSW, ShellExecute and GetItemObject: the desktop location, the desktop
    /// window class, a request for a dispatch object, the normal show state and the view's
    /// background item.
    /// </summary>
    private const int CsidlDesktop = 0;
    private const int ShellWindowClassDesktop = 8;
    private const int ShellWindowFindNeedDispatch = 1;
    private const int ShowNormal = 1;
    private const uint ShellViewObjectBackground = 0;

    private static readonly Guid TopLevelBrowserService = new("4C96BE40-915C-11CF-99D3-00AA004AE837");

    /// <summary>
    /// Any failure reading the token or group membership is reported as not elevated.
    /// </summary>
    public static bool IsProcessElevated()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static bool HasRunAsAdminCompatibilityFlag(out string source)
    {
        source = string.Empty;
        try
        {
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            // The current-user entry is checked first, so when both carry the token the source
            // names the current user; Registry.GetValue yields null for a missing key or value.
            foreach (string hive in new[] { UserCompatibilityLayersKey, MachineCompatibilityLayersKey })
            {
                if (Registry.GetValue(hive, executablePath, null) is string value && ContainsRunAsAdminToken(value))
                {
                    source = hive.StartsWith("HKEY_CURRENT_USER", StringComparison.Ordinal)
                        ? "the current-user Compatibility setting"
                        : "a machine-wide Compatibility setting";
                    return true;
                }
            }

            // Checked last, catching a layer inherited from the parent process when neither
            // registry entry has it.
            string? environmentLayer = Environment.GetEnvironmentVariable("__COMPAT_LAYER");
            if (!string.IsNullOrWhiteSpace(environmentLayer) && ContainsRunAsAdminToken(environmentLayer))
            {
                source = "an inherited __COMPAT_LAYER setting";
                return true;
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            StartupDiagnostics.WriteException("ELEVATION COMPATIBILITY CHECK", exception);
        }

        return false;
    }

    public static bool TryClearCurrentUserRunAsAdminCompatibilityFlag(out bool changed, out string error)
    {
        changed = false;
        error = string.Empty;
        try
        {
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                error = "Windows did not provide the current executable path.";
                return false;
            }

            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(CompatibilityLayersSubKey, writable: true);
            // A missing key, missing or non-string value, or no token counts as success with
            // changed still false.
            if (key?.GetValue(executablePath) is not string value || !ContainsRunAsAdminToken(value))
            {
                return true;
            }

            // Example: "~ RUNASADMIN HIGHDPIAWARE" splits into ~, RUNASADMIN and HIGHDPIAWARE and
            // is stored as "~ HIGHDPIAWARE"; separators are rejoined as single spaces, so
            // semicolons become spaces.
            var tokens = value
                .Split([' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Where(token => !string.Equals(token.TrimStart('~'), "RUNASADMIN", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A lone ~ marker with no layer after it is dropped, so "~ RUNASADMIN" ends with the
            // value deleted rather than stored as "~".
            if (tokens.Count == 1 && tokens[0] == "~")
            {
                tokens.Clear();
            }

            if (tokens.Count == 0)
            {
                key.DeleteValue(executablePath, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(executablePath, string.Join(' ', tokens), RegistryValueKind.String);
            }

            changed = true;
            StartupDiagnostics.Write("ELEVATION", "Removed the current-user RUNASADMIN compatibility token for this executable.");
            return true;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            error = exception.Message;
            StartupDiagnostics.WriteException("CLEAR ELEVATION COMPATIBILITY", exception);
            return false;
        }
    }

    public static bool TryLaunchCurrentProcessFromExplorer(out string error)
    {
        error = string.Empty;
        try
        {
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                error = "Windows did not provide a valid executable path for this application.";
                return false;
            }

            string workingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
            // Chain: the desktop window's service provider gives the top-level IShellBrowser,
            // whose active view yields a background dispatch object whose Application is the shell
            // object; any cast or COM failure lands in the handler below.
            IShellWindows shellWindows = (IShellWindows)new ShellWindowsClass();
            // FindWindowSW takes VARIANT references, so the location is boxed as an int and a
            // placeholder object fills the root argument.
            object location = CsidlDesktop;
            object empty = new();
            IServiceProvider provider = (IServiceProvider)shellWindows.FindWindowSW(
                ref location,
                ref empty,
                ShellWindowClassDesktop,
                out _,
                ShellWindowFindNeedDispatch);
            Guid browserService = TopLevelBrowserService;
            Guid shellBrowserGuid = typeof(IShellBrowser).GUID;
            IShellBrowser browser = (IShellBrowser)provider.QueryService(ref browserService, ref shellBrowserGuid);
            IShellView shellView = browser.QueryActiveShellView();
            Guid dispatchGuid = typeof(IDispatch).GUID;
            IShellFolderViewDual foregroundView = (IShellFolderViewDual)shellView.GetItemObject(ShellViewObjectBackground, ref dispatchGuid);
            IShellDispatch2 shell = (IShellDispatch2)foregroundView.Application;
            // The executable is started by the Explorer process that owns the desktop, at that
            // shell's privilege level; the call returns no result, so success here only means the
            // request was made.
            shell.ShellExecute(executablePath, string.Empty, workingDirectory, "open", ShowNormal);
            StartupDiagnostics.Write("ELEVATION", "Asked the Windows Explorer desktop shell to relaunch the application at the shell privilege level.");
            return true;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or InvalidOperationException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            error = exception.Message;
            StartupDiagnostics.WriteException("UNELEVATED RELAUNCH", exception);
            return false;
        }
    }

    /// <summary>
    /// A leading ~ is ignored and matching is case-insensitive, so "~ runasadmin" and
    /// "WIN8RTM;RUNASADMIN" match while "RUNASADMINX" does not.
    /// </summary>
    private static bool ContainsRunAsAdminToken(string value)
    {
        return value
            .Split([' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Any(token => string.Equals(token.TrimStart('~'), "RUNASADMIN", StringComparison.OrdinalIgnoreCase));
    }

    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object QueryService(ref Guid serviceGuid, ref Guid interfaceGuid);
    }

    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        /// <summary>
        /// Twelve placeholders fill the vtable slots ahead of QueryActiveShellView, since
        /// IUnknown-based interop calls by declaration order; removing or reordering any would call
        /// a different method.
        /// </summary>
        void VTableGap01();
        void VTableGap02();
        void VTableGap03();
        void VTableGap04();
        void VTableGap05();
        void VTableGap06();
        void VTableGap07();
        void VTableGap08();
        void VTableGap09();
        void VTableGap10();
        void VTableGap11();
        void VTableGap12();
        IShellView QueryActiveShellView();
    }

    /// <summary>
    /// Dispatch interface, so only the called member is declared; each loosely typed argument is
    /// marshaled as a VARIANT.
    /// </summary>
    [ComImport]
    [Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IShellDispatch2
    {
        void ShellExecute(
            [MarshalAs(UnmanagedType.BStr)] string file,
            [MarshalAs(UnmanagedType.Struct)] object arguments,
            [MarshalAs(UnmanagedType.Struct)] object directory,
            [MarshalAs(UnmanagedType.Struct)] object operation,
            [MarshalAs(UnmanagedType.Struct)] object showCommand);
    }

    [ComImport]
    [Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IShellFolderViewDual
    {
        object Application
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        /// <summary>
        /// Same slot padding as IShellBrowser, putting GetItemObject at the thirteenth slot after
        /// IUnknown's three methods.
        /// </summary>
        void VTableGap01();
        void VTableGap02();
        void VTableGap03();
        void VTableGap04();
        void VTableGap05();
        void VTableGap06();
        void VTableGap07();
        void VTableGap08();
        void VTableGap09();
        void VTableGap10();
        void VTableGap11();
        void VTableGap12();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetItemObject(uint aspectOfView, ref Guid interfaceGuid);
    }

    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IShellWindows
    {
        /// <summary>
        /// The returned window handle is discarded by the caller; only the dispatch object is used.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW(
            [MarshalAs(UnmanagedType.Struct)] ref object location,
            [MarshalAs(UnmanagedType.Struct)] ref object locationRoot,
            int shellWindowClass,
            out int windowHandle,
            int findOptions);
    }
}
