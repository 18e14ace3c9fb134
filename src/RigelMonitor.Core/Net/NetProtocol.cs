using System.Text.Json;

namespace RigelMonitor.Core.Net;

/// <summary>
/// The helper's pipe format: one frame a line, each the whole pid → totals map as JSON.
/// </summary>
public static class NetProtocol
{
    /// <summary>Writes one frame and flushes it, so the reader sees it at once.</summary>
    public static async Task WriteFrameAsync(TextWriter writer, IReadOnlyDictionary<int, NetTotals> totals, CancellationToken ct)
    {
        await writer.WriteLineAsync(JsonSerializer.Serialize(totals).AsMemory(), ct).ConfigureAwait(false);
        await writer.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Hands each frame to <paramref name="onFrame"/> until the writer closes its end.</summary>
    public static async Task ReadFramesAsync(TextReader reader, Action<Dictionary<int, NetTotals>> onFrame, CancellationToken ct)
    {
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            onFrame(JsonSerializer.Deserialize<Dictionary<int, NetTotals>>(line) ?? []);
    }
}
