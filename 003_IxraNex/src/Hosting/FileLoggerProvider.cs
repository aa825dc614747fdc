/*
 * Writes log lines from every category into one file. All loggers made by a provider share a
 * single lock. Before each append, the logger renames a file that has reached the size limit to
 * <name>_<local stamp><ext>, then deletes renamed files older than the retention period.
 * AddAgentFileLog points the provider at agent_<machine name>.log in the configured log folder.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace IxraNex.Hosting;

/// <summary>
/// Простое файловое логирование без взаимодействия с Event Viewer.
/// Ротация при превышении размера и очистка старых файлов.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly long _maxLogFileBytes;
    private readonly int _retentionDays;
    /// <summary>
    /// One lock object is handed to every FileLogger of this provider, so rotations and appends
    /// from different categories never interleave.
    /// </summary>
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();

    public FileLoggerProvider(string path, long maxLogFileBytes, int retentionDays)
    {
        _path = path;
        _maxLogFileBytes = maxLogFileBytes;
        _retentionDays = retentionDays;

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Loggers are cached per category, so repeated requests for the same category return the same
    /// instance.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new FileLogger(name, _path, _maxLogFileBytes, _retentionDays, _lock));

    public void Dispose()
    {
        _loggers.Clear();
    }

    private sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly string _path;
        private readonly long _maxLogFileBytes;
        private readonly int _retentionDays;
        private readonly object _lock;

        public FileLogger(string category, string path, long maxLogFileBytes, int retentionDays, object lockObj)
        {
            _category = category;
            _path = path;
            _maxLogFileBytes = maxLogFileBytes;
            _retentionDays = retentionDays;
            _lock = lockObj;
        }

        /// <summary>
        /// Scopes are ignored; the returned object does nothing when disposed.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => EmptyDisposable.Instance;

        /// <summary>
        /// Every level except None passes; this logger applies no minimum level of its own.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            // Timestamps use local time. Exception text follows on the lines after the message.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {_category}: {message}";
            if (exception is not null)
            {
                line += Environment.NewLine + exception;
            }

            lock (_lock)
            {
                // Rotation runs inside the lock before each append, so once the file reaches the
                // limit, the next line starts a fresh file.
                RotateIfNeeded();
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// All errors are swallowed, so logging never throws out of Log. Rotation needs a positive
        /// limit: with a 1 MB limit, a file of exactly 1 MB is renamed before the next write. The
        /// rename uses a local stamp to the second and overwrite, so two rotations within one
        /// second replace the earlier rotated file. The retention scan runs on every write.
        /// </summary>
        private void RotateIfNeeded()
        {
            try
            {
                var fi = new FileInfo(_path);
                if (_maxLogFileBytes > 0 && fi.Exists && fi.Length >= _maxLogFileBytes)
                {
                    var rotated = Path.Combine(fi.DirectoryName ?? "", $"{Path.GetFileNameWithoutExtension(fi.Name)}_{DateTime.Now:yyyyMMdd_HHmmss}{fi.Extension}");
                    File.Move(_path, rotated, overwrite: true);
                }

                if (_retentionDays > 0)
                {
                    var dir = fi.DirectoryName;
                    if (dir is { Length: > 0 })
                    {
                        var cutoff = DateTime.UtcNow.AddDays(-_retentionDays);
                        var prefix = Path.GetFileNameWithoutExtension(fi.Name) + "_";
                        // Only files matching <stem>_*<ext> are candidates, so the age check never
                        // deletes the live file itself.
                        foreach (var file in Directory.EnumerateFiles(dir, prefix + "*" + fi.Extension))
                        {
                            var info = new FileInfo(file);
                            if (info.LastWriteTimeUtc < cutoff)
                            {
                                info.Delete();
                            }
                        }
                    }
                }
            }
            catch
            {
                // не мешаем основному процессу
            }
        }
    }

    private sealed class EmptyDisposable : IDisposable
    {
        public static readonly EmptyDisposable Instance = new();

        public void Dispose()
        {
        }
    }
}

public static class FileLoggingExtensions
{
    /// <summary>
    /// Creates the log folder and registers a provider whose file name includes the machine name.
    /// </summary>
    public static ILoggingBuilder AddAgentFileLog(this ILoggingBuilder builder, Configuration.AgentOptions options)
    {
        var dir = options.ResolveLogDirectory();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"agent_{Environment.MachineName}.log");
        builder.AddProvider(new FileLoggerProvider(path, options.MaxLogFileBytes, options.LogRetentionDays));
        return builder;
    }
}
