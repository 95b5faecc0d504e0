using Talviren.UpdateService.Security;

namespace Talviren.Tests.UpdateService;

public class PathSecurityTests
{
    /// <summary>
    /// The directory itself, a sibling sharing its prefix and a ".." escape all fail; only paths
    /// inside count.
    /// </summary>
    [Theory]
    [InlineData("/opt/Talviren/AutoUpdate/autoupdate.exe", true)]
    [InlineData("/opt/Talviren", false)]
    [InlineData("/opt/Talviren2/AutoUpdate/autoupdate.exe", false)]
    [InlineData("/opt/Talviren/../Other/autoupdate.exe", false)]
    public void IsStrictlyUnderDirectory(string candidate, bool expected)
    {
        Assert.Equal(expected, PathSecurity.IsStrictlyUnderDirectory(candidate, "/opt/Talviren/"));
    }
}
