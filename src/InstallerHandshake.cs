using System.IO;
using Microsoft.Win32;

namespace ValvoLor;

/// <summary>The installers' ShowWelcome run value, consumed exactly once.</summary>
public static class InstallerHandshake
{
    private const string KeyPath = @"Software\SelvaRel\ValvoLor";

    /// <summary>
    /// True when this launch only asked for the welcome screen. The flag is
    /// removed either way, so a later manual launch is normal.
    /// </summary>
    public static bool ConsumeWelcomeFlag()
    {
        try
        {
            // Opened writable because the value is deleted here; a missing key gives null rather
            // than an exception.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            // Only a nonzero integer value counts and is deleted; zero, another value type or an
            // absent key returns false and leaves the registry as it is.
            if (key?.GetValue("ShowWelcome") is int show && show != 0)
            {
                key.DeleteValue("ShowWelcome", throwOnMissingValue: false);
                return true;
            }
        }
        catch (Exception exception)
            when (exception is System.Security.SecurityException
                  or UnauthorizedAccessException
                  or IOException)
        {
            // No registry, no installer behaviour; the launch carries on.
            Diagnostics.Log(exception);
        }
        return false;
    }
}
