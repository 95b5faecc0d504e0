/*
 * Checks whether a path lies inside a directory by resolving both paths and inspecting the
 * relative path between them.
 */
namespace Talviren.UpdateService.Security;

internal static class PathSecurity
{
    /// <summary>
    /// For directory C:\App, C:\App\a.exe gives "a.exe" and passes. C:\App gives "." and C:\Apps\x
    /// gives "..\Apps\x", so both are rejected; a path on another drive gives a rooted result.
    /// </summary>
    public static bool IsStrictlyUnderDirectory(string candidatePath, string directoryPath)
    {
        var fullCandidate = Path.GetFullPath(candidatePath);
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
        var relative = Path.GetRelativePath(fullDirectory, fullCandidate);

        return relative.Length > 0
            && relative != "."
            && !Path.IsPathRooted(relative)
            && !relative.Equals("..", StringComparison.Ordinal)
            && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            && !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal);
    }
}
