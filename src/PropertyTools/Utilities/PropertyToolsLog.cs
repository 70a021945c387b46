using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities;

/// <summary>
/// The add-in's log file. Write logs only while logging is enabled in the configuration;
/// WriteAlways logs in any case. Safe to call from background tasks. The configuration is handed
/// in by ApplyConfiguration and never loaded here, because loading the configuration logs.
/// </summary>
internal static class PropertyToolsLog
{
    /// <summary>
    /// A rate-limited message with the same key is written at most once in this interval.
    /// </summary>
    private static readonly TimeSpan s_rateLimitInterval = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentDictionary<string, DateTime> s_lastRateLimitedWriteUtc = new(StringComparer.Ordinal);
    private static readonly object s_writeLock = new();
    private static volatile bool s_enabled;

    /// <summary>
    /// The log file, in the user's local application data folder.
    /// </summary>
    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PropertyTools",
        "Logs",
        "PropertyTools.log");

    public static void ApplyConfiguration(PropertyToolsConfigurationData configuration)
    {
        s_enabled = configuration?.LoggingEnabled ?? PropertyToolsConfigurationStore.DefaultLoggingEnabled;
    }

    public static void Write(string source, string message)
    {
        if (s_enabled)
        {
            Append(source, message, null);
        }
    }

    public static void Write(string source, string message, Exception exception)
    {
        if (s_enabled)
        {
            Append(source, message, exception);
        }
    }

    public static void WriteAlways(string source, string message)
    {
        Append(source, message, null);
    }

    public static void WriteAlways(string source, string message, Exception exception)
    {
        Append(source, message, exception);
    }

    /// <summary>
    /// Writes like Write, but repeats of the same key within the interval are dropped, so a
    /// failure in a mouse-move handler does not flood the file.
    /// </summary>
    public static void WriteRateLimited(string source, string message, Exception exception, string key)
    {
        if (!s_enabled)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        if (s_lastRateLimitedWriteUtc.TryGetValue(key, out DateTime last) && now - last < s_rateLimitInterval)
        {
            return;
        }

        s_lastRateLimitedWriteUtc[key] = now;
        Append(source, message, exception);
    }

    private static void Append(string source, string message, Exception? exception)
    {
        var line = new StringBuilder();
        line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(" [").Append(source).Append("] ").Append(message);
        if (exception is not null)
        {
            line.AppendLine().Append(exception);
        }

        line.AppendLine();

        // Logging never throws into the caller.
        try
        {
            lock (s_writeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line.ToString(), Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
