using System.Diagnostics;
using System.Text;
using Talviren.UpdateService;
using Talviren.UpdateService.Ipc;

namespace Talviren.Tests.UpdateService;

public class PipeProtocolTests
{
    private static Task<string> Read(byte[] data) => PipeProtocol.ReadCommandAsync(new MemoryStream(data), CancellationToken.None);

    [Fact]
    public async Task ReadCommand_EndsAtLineFeed_AndDropsCarriageReturn()
    {
        // Only the first line is taken; later lines are left unread.
        Assert.Equal("STATUS", await Read("STATUS\nUPDATE\n"u8.ToArray()));
        Assert.Equal("UPDATE", await Read("UPDATE\r\n"u8.ToArray()));
    }

    [Fact]
    public async Task ReadCommand_RefusesOverlongAndInvalidUtf8()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(Encoding.ASCII.GetBytes(new string('A', 64))));
        // 0xC3 opens a two-byte UTF-8 sequence, but 0x28 is not a continuation byte.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read([0x55, 0xC3, 0x28, (byte)'\n']));
    }

    [Fact]
    public async Task ReadCommand_TimesOutOnASilentClient()
    {
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => PipeProtocol.ReadCommandAsync(new SilentStream(), CancellationToken.None));
        // The 100 ms slack allows for timer granularity; the read must still wait about
        // CommandTimeout before failing.
        Assert.True(watch.Elapsed >= ServiceConstants.CommandTimeout - TimeSpan.FromMilliseconds(100));
    }

    [Fact]
    public async Task WriteResponse_WritesTheAnswerAndLineFeed()
    {
        var stream = new MemoryStream();
        await PipeProtocol.WriteResponseAsync(stream, "Started", CancellationToken.None);
        Assert.Equal("Started\n"u8.ToArray(), stream.ToArray());
    }

    private sealed class SilentStream : MemoryStream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Never completes unless cancelled, so only the protocol's own timeout can end the
            // read.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
    }
}
