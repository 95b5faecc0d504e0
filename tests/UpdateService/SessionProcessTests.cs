using System.Runtime.InteropServices;
using Talviren.UpdateService.Update;

namespace Talviren.Tests.UpdateService;

public class SessionProcessTests
{
    [Fact]
    public void BuildEnvironmentBlock_AppliesOverridesToThisProcessesEnvironment()
    {
        var block = SessionProcess.BuildEnvironmentBlock(new Dictionary<string, string>
        {
            ["HOMEDRIVE"] = "C:",
            ["PATH"] = @"C:\Talviren",
        });
        string text;
        try
        {
            var chars = 0;
            // The block holds UTF-16 entries, each ending in a NUL, then one more NUL; stop at the
            // first pair of zero chars.
            while (Marshal.ReadInt16(block, chars * 2) != 0 || Marshal.ReadInt16(block, chars * 2 + 2) != 0)
            {
                chars++;
            }
            text = Marshal.PtrToStringUni(block, chars + 1);
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }

        // Reading chars + 1 keeps the last entry's NUL, so Split yields a trailing empty string,
        // dropped here.
        var entries = text.Split('\0')[..^1];
        Assert.Contains("HOMEDRIVE=C:", entries);
        Assert.Contains(@"PATH=C:\Talviren", entries);
        // Variables that are not overridden come from this process.
        Assert.Contains($"HOME={Environment.GetEnvironmentVariable("HOME")}", entries);
        var names = entries.Select(entry => entry[..entry.IndexOf('=')]).ToArray();
        Assert.Equal(names.Order(StringComparer.OrdinalIgnoreCase), names);
    }
}
