/*
 * Provides loggers that append Information-level and higher entries to one file per local day,
 * named talviren-update-yyyyMMdd.log. Loggers are cached per category, and each one forwards to
 * the provider's Write method. Write serializes file access under a single lock and, once per day,
 * deletes dated files older than the retention window. Scopes are ignored, and write failures are
 * swallowed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Talviren.UpdateService.Logging;

internal sealed class DailyFileLoggerProvider : ILoggerProvider
{
    private readonly ConcurrentDictionary<string, DailyFileLogger> _loggers = new(StringComparer.Ordinal);
    private readonly string _logDirectory;
    private readonly int _retainedDays;
    private readonly object _writeLock = new();
    /// <summary>
    /// Starts at the default DateOnly value, so the first write always triggers a sweep.
    /// </summary>
    private DateOnly _lastRetentionSweep;
    private bool _disposed;

    public DailyFileLoggerProvider(string logDirectory, int retainedDays)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        // A value of 1 keeps only today's file.
        ArgumentOutOfRangeException.ThrowIfLessThan(retainedDays, 1);

        _logDirectory = Path.GetFullPath(logDirectory);
        _retainedDays = retainedDays;
        Directory.CreateDirectory(_logDirectory);
    }

    public ILogger CreateLogger(string categoryName)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _loggers.GetOrAdd(
            categoryName,
            category => new DailyFileLogger(category, Write));
    }

    /// <summary>
    /// After disposal, CreateLogger throws, while loggers already handed out drop their messages
    /// silently.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _loggers.Clear();
    }

    private void Write(
        string category,
        LogLevel level,
        EventId eventId,
        string message,
        Exception? exception)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            lock (_writeLock)
            {
                // The file name comes from the local time of each write, so entries roll over to a
                // new file at midnight.
                var now = DateTimeOffset.Now;
                var path = Path.Combine(_logDirectory, $"talviren-update-{now:yyyyMMdd}.log");
                var line = $"{now:O} [{level}] {category} [{eventId.Id}] {message}";
                if (exception is not null)
                {
                    line += Environment.NewLine + exception;
                }

                File.AppendAllText(path, line + Environment.NewLine);
                // The sweep runs inside the lock because _lastRetentionSweep is shared between
                // threads.
                SweepOldLogsIfNeeded(DateOnly.FromDateTime(now.DateTime));
            }
        }
        catch
        {
            // Logging must never prevent the service from handling an update operation.
        }
    }

    private void SweepOldLogsIfNeeded(DateOnly today)
    {
        if (_lastRetentionSweep == today)
        {
            return;
        }

        _lastRetentionSweep = today;
        // With retainedDays 3, the cutoff is today minus 2 days, so today's file and the two
        // before it are kept and older ones are deleted.
        var earliest = today.AddDays(-(_retainedDays - 1));
        // Each ? matches one character. Names whose eight characters do not parse as a date are
        // skipped below.
        foreach (var file in Directory.EnumerateFiles(_logDirectory, "talviren-update-????????.log", SearchOption.TopDirectoryOnly))
        {
            var datePart = Path.GetFileNameWithoutExtension(file)["talviren-update-".Length..];
            if (!DateOnly.TryParseExact(datePart, "yyyyMMdd", out var date) || date >= earliest)
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // An old file that is in use is left for a later sweep.
            }
            catch (UnauthorizedAccessException)
            {
                // Leave inaccessible old files intact and continue updating the active log.
            }
        }
    }

    private sealed class DailyFileLogger : ILogger
    {
        private readonly string _category;
        private readonly Action<string, LogLevel, EventId, string, Exception?> _write;

        public DailyFileLogger(string category, Action<string, LogLevel, EventId, string, Exception?> write)
        {
            _category = category;
            _write = write;
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        /// <summary>
        /// Debug and Trace entries are discarded.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            ArgumentNullException.ThrowIfNull(formatter);
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The message is formatted on the caller's thread, before the lock is taken.
            _write(_category, logLevel, eventId, formatter(state, exception), exception);
        }
    }

    /// <summary>
    /// Shared no-op scope returned by BeginScope.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        internal static readonly NullScope Instance = new();
        public void Dispose()
        {
        }
    }
}
