/*
 * Finds a machine-wide installation by reading the Talviren key under HKLM, trying the 64-bit
 * registry view first and then the 32-bit one. A view is accepted only if InstallType is Machine,
 * InstallDir resolves to an existing absolute directory, and AutoUpdate\autoupdate.exe exists
 * strictly beneath it, as checked by PathSecurity. A rejected view records its reason in error and
 * the loop moves on to the next view. Access failures are logged and also fall through to the next
 * view.
 */
using System.IO;
using System.Security;
using Talviren.UpdateService.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Talviren.UpdateService.Configuration;

/// <summary>
/// Both paths are normalized full paths, and UpdaterPath lies strictly inside InstallDirectory.
/// </summary>
internal sealed record InstallationInfo(string InstallDirectory, string UpdaterPath);

internal sealed class InstallRegistry
{
    private const string InstallDirectoryValue = "InstallDir";
    private const string InstallTypeValue = "InstallType";
    private readonly ILogger<InstallRegistry> logger;

    public InstallRegistry(ILogger<InstallRegistry> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns true with installation set as soon as one view passes every check. Callers should
    /// read error only when the result is false, and it then holds the most recent rejection
    /// reason.
    /// </summary>
    public bool TryRead(out InstallationInfo? installation, out string error)
    {
        installation = null;
        error = "The Talviren machine-install registry configuration was not found.";

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Talviren", writable: false);
                if (key is null)
                {
                    continue;
                }

                var installType = key.GetValue(InstallTypeValue) as string;
                // Leading and trailing whitespace is trimmed and case is ignored, so " machine "
                // passes. A missing or non-string value becomes null and is rejected.
                if (!string.Equals(installType?.Trim(), "Machine", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"InstallType in the {view} registry view is not Machine.";
                    continue;
                }

                var installDirectory = key.GetValue(InstallDirectoryValue) as string;
                if (string.IsNullOrWhiteSpace(installDirectory))
                {
                    error = $"InstallDir is missing from the {view} registry view.";
                    continue;
                }

                string normalizedInstall;
                try
                {
                    // Environment variables are expanded before the path is resolved, so a value
                    // like %ProgramFiles%\Talviren\ ends up as a full path with the trailing
                    // separator removed.
                    normalizedInstall = Path.TrimEndingDirectorySeparator(
                        Path.GetFullPath(Environment.ExpandEnvironmentVariables(installDirectory.Trim())));
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    error = $"InstallDir in the {view} registry view is invalid.";
                    logger.LogError(exception, "Invalid Talviren InstallDir in the {RegistryView} registry view", view);
                    continue;
                }

                if (!Path.IsPathFullyQualified(normalizedInstall) || !Directory.Exists(normalizedInstall))
                {
                    error = $"InstallDir in the {view} registry view does not reference an existing absolute directory.";
                    continue;
                }

                // GetFullPath collapses any ".." segments, so the containment check below sees the
                // real target path.
                var updater = Path.GetFullPath(Path.Combine(normalizedInstall, @"AutoUpdate\autoupdate.exe"));
                if (!PathSecurity.IsStrictlyUnderDirectory(updater, normalizedInstall) || !File.Exists(updater))
                {
                    error = "The installed AutoUpdate executable was not found under InstallDir.";
                    continue;
                }

                installation = new InstallationInfo(normalizedInstall, updater);
                return true;
            }
            catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
            {
                error = $"Unable to read the Talviren registry configuration from the {view} view.";
                logger.LogError(exception, "Unable to read Talviren installation settings from {RegistryView}", view);
            }
        }

        return false;
    }
}
