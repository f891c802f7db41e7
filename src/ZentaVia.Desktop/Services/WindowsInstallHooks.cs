/*
 * Provides the steps that the installer's lifecycle hooks run on Windows. After install and after
 * update, it registers company files for the current executable. After install, it also saves a
 * token built from the path of the parent process. Before uninstall, it unregisters those files
 * and opens an uninstall web page carrying the version. Each step goes through Try, so any
 * exception is discarded and later steps still run. The parent path comes from
 * NtQueryInformationProcess, which gives the parent's id; OpenProcess and
 * QueryFullProcessImageName then read that process's executable path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using ZentaVia.Core.Platform;
using ZentaVia.Core.Services;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ZentaVia.Desktop.Services;

[SupportedOSPlatform("windows")]
internal static class WindowsInstallHooks
{
    /// <summary>
    /// This limited access right is enough for QueryFullProcessImageName and can be granted where
    /// fuller query rights are denied.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// The layout must match the native basic information returned for class 0; pointer-sized
    /// fields keep it correct in both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        /// <summary>
        /// This parent process id is the only field ParentProcessPath reads.
        /// </summary>
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static void AfterInstall()
    {
        Try(() => DravonexFiles.RegisterCompanyFiles(CurrentExePath()));
        Try(SaveInstallToken);
    }

    public static void AfterUpdate()
    {
        Try(() => DravonexFiles.RegisterCompanyFiles(CurrentExePath()));
    }

    public static void BeforeUninstall(string version)
    {
        Try(DravonexFiles.UnregisterCompanyFiles);
        Try(() =>
        {
            // The version is URI-escaped so that characters such as "+" in a semantic version do
            // not break the query string.
            var psi = new ProcessStartInfo($"https://bookkeeping.example/uninstall/?v={Uri.EscapeDataString(version)}&p=windows")
            {
                UseShellExecute = true,
            };
            // Only the handle of the started process is released; the opened page is not waited
            // on.
            Process.Start(psi)?.Dispose();
        });
    }

    private static string CurrentExePath()
    {
        return Environment.ProcessPath ?? throw new InvalidOperationException("The app's own path is unknown.");
    }

    /// <summary>
    /// Saves a token derived from the process that started this hook process, when one can be
    /// made from its path.
    /// </summary>
    private static void SaveInstallToken()
    {
        var parent = ParentProcessPath();
        var token = parent == null ? null : InstallToken.FromPath(parent);
        // With no parent path, or no token made from it, nothing is written.
        if (token == null) return;

        Directory.CreateDirectory(AppPaths.LocalData);
        var path = Path.Combine(AppPaths.LocalData, "install_token.txt");
        // Writing to a temp file and then replacing means readers never see a half-written token
        // file.
        var temp = AtomicFile.TempPathFor(path);
        File.WriteAllText(temp, token, Encoding.ASCII);
        AtomicFile.Replace(temp, path, true);
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch
        {
            // A failing hook step must not fail the install or uninstall.
        }
    }

    private static string? ParentProcessPath()
    {
        var info = new ProcessBasicInformation();
        using var current = Process.GetCurrentProcess();
        if (NtQueryInformationProcess(
            current.Handle, 0, ref info, Marshal.SizeOf(info), out _) != 0)
            return null;

        var parent = OpenProcess(ProcessQueryLimitedInformation, false, (uint)info.InheritedFromUniqueProcessId.ToInt64());
        // The open fails when the parent has exited or access is denied, and then no path is
        // reported.
        if (parent == IntPtr.Zero) return null;
        try
        {
            var buffer = new StringBuilder(1024);
            // Size goes in as the buffer capacity in characters and comes back as the length
            // written; a path longer than 1024 characters makes the call fail, which yields null.
            var size = (uint)buffer.Capacity;
            return QueryFullProcessImageName(parent, 0, buffer, ref size) ? buffer.ToString() : null;
        }
        finally { CloseHandle(parent); }
    }
}
