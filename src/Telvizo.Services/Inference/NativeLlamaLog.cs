using LLama.Native;

namespace Telvizo.Services.Inference;

/// <summary>
/// Captures recent llama.cpp log output so the UI can show users the actual
/// reason a model failed to load (compute buffer size, blocks needed vs.
/// available, Vulkan init failure, driver killed the process, etc.).
/// </summary>
public static class NativeLlamaLog
{
    private const int BufferSize = 64;
    private static readonly object _lock = new();
    private static readonly LinkedList<string> _buffer = new();
    private static Action<NativeLogLevel, string>? _sink;
    private static bool _initialized;

    public static void Initialize(Action<NativeLogLevel, string>? sink = null)
    {
        // Only the first call registers the callback and sets the sink; later sinks are ignored.
        if (_initialized) return;
        _initialized = true;
        _sink = sink;

        NativeLibraryConfig.All.WithLogCallback((level, message) =>
        {
            // llama.cpp may emit blank/whitespace-only lines (e.g. just "\n").
            // Skip them so the sink never sees empty content.
            if (string.IsNullOrEmpty(message)) return;

            var trimmed = message.TrimEnd('\n', '\r');
            if (trimmed.Length == 0) return;

            lock (_lock)
            {
                // Lines are kept before the sink check so failure reports work even with no sink.
                _buffer.AddLast(trimmed);
                while (_buffer.Count > BufferSize) _buffer.RemoveFirst();
            }

            if (_sink is null) return;

            var mapped = level switch
            {
                LLamaLogLevel.Error => NativeLogLevel.Error,
                LLamaLogLevel.Warning => NativeLogLevel.Warning,
                LLamaLogLevel.Info => NativeLogLevel.Info,
                _ => NativeLogLevel.Debug,
            };

            try
            {
                _sink(mapped, trimmed);
            }
            catch
            {
                // A failing sink must not break native logging.
            }
        });
    }

    public static void ClearBuffer()
    {
        // Called before each load so a snapshot shows only lines from that attempt.
        lock (_lock) _buffer.Clear();
    }

    /// <summary>
    /// Returns the most recent N log lines joined by newlines, for including
    /// in error reports. Includes any level (info/warn/error/debug).
    /// </summary>
    public static string SnapshotRecent(int maxLines = 10)
    {
        lock (_lock)
        {
            if (_buffer.Count == 0) return string.Empty;
            // With 64 buffered lines and maxLines 10, start is 54 and the last 10 lines are
            // returned oldest first.
            var start = Math.Max(0, _buffer.Count - maxLines);
            return string.Join("\n", _buffer.Skip(start));
        }
    }
}

/// <summary>
/// The level of a native llama.cpp log line, as handed to the sink.
/// </summary>
public enum NativeLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
