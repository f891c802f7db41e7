/*
 * Finds and removes copies of an older MSI install identified by a fixed upgrade code.
 * ProductCodes lists related products through msi.dll, and IsPresent reduces that list to a yes or
 * no. Remove runs an elevated msiexec uninstall for each code found, then lists the products again
 * to confirm none remain.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ZentaVia.Desktop.Services;

[SupportedOSPlatform("windows")]
internal static class OldWindowsInstall
{
    // Upgrade code of the old MSI.
    private const string UpgradeCode = "{56B4BFD1-ED8C-4FBE-9562-14EB8B82623C}";
    /// <summary>
    /// This is the native error code on the Win32Exception raised when the user declines the
    /// elevation prompt, and Remove treats it as a cancel.
    /// </summary>
    private const int ErrorCancelled = 1223;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(
        string upgradeCode, uint reserved, uint productIndex, StringBuilder productCode);

    public static IReadOnlyList<string> ProductCodes()
    {
        var result = new List<string>();
        try
        {
            // Indexes count up from 0 until the call returns nonzero, which ends the loop whether
            // products ran out or an error occurred; a nonzero result at index 0 gives an empty
            // list.
            for (uint i = 0;; i++)
            {
                // A product code is a braced GUID of 38 characters, so a capacity of 39 leaves
                // room for the terminating null.
                var buffer = new StringBuilder(39);
                if (MsiEnumRelatedProducts(UpgradeCode, 0, i, buffer) != 0) break;
                result.Add(buffer.ToString());
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without msi.dll there are no installed copies to report.
        }
        return result;
    }

    public static bool IsPresent() => ProductCodes().Count > 0;

    /// <summary>
    /// Removes every copy of the old MSI.
    /// Returns false when the user cancels the prompt.
    /// </summary>
    public static bool Remove()
    {
        foreach (var productCode in ProductCodes())
        {
            try
            {
                var start = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/x {productCode} /qb! /norestart UPGRADINGPRODUCTCODE={productCode}",
                    UseShellExecute = true,
                    Verb = "runas",
                };
                using var process = Process.Start(start);
                // Waiting makes the uninstalls run one after another; if Process.Start returns
                // null, nothing is awaited.
                process?.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                return false;
            }
        }
        // Success is judged by listing the products again rather than by msiexec exit codes, so an
        // uninstall that left a copy behind returns false.
        return !IsPresent();
    }
}
