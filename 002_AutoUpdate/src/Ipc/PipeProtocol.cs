/*
 * Reads one newline-terminated command of at most 63 bytes from a pipe client under a timeout, and
 * writes newline-terminated UTF-8 responses. Over-long input, invalid UTF-8 and timeouts are
 * turned into exceptions that the caller handles.
 */
using System.IO;
using System.Text;

namespace Talviren.UpdateService.Ipc;

/// <summary>
/// Bounded line protocol shared by the service and its pipe clients.
/// </summary>
internal static class PipeProtocol
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is consumed. If the stream ends, the
    /// bytes read so far are returned, which may be an empty string. If 64 bytes arrive without a
    /// newline, length reaches 64 and the command is rejected.
    /// </summary>
    public static async Task<string> ReadCommandAsync(Stream stream, CancellationToken stoppingToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(ServiceConstants.CommandTimeout);

        var buffer = new byte[64];
        var length = 0;
        try
        {
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length, 1), timeout.Token).ConfigureAwait(false);
                if (read == 0 || buffer[length] == (byte)'\n')
                {
                    break;
                }
                length++;
            }
        }
        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
        {
            throw new TimeoutException("The pipe client did not send a command in time.");
        }

        if (length == buffer.Length)
        {
            throw new InvalidDataException("The pipe command exceeded the maximum length.");
        }

        // Drops the CR from clients that send CRLF line endings.
        if (length > 0 && buffer[length - 1] == (byte)'\r')
        {
            length--;
        }

        try
        {
            return StrictUtf8.GetString(buffer, 0, length);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The pipe command was not valid UTF-8.", exception);
        }
    }

    public static async Task WriteResponseAsync(Stream stream, string response, CancellationToken cancellationToken)
    {
        // Responses have no length limit and no byte-order mark.
        var data = Encoding.UTF8.GetBytes(response + "\n");
        await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
