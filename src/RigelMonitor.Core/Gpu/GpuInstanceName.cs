using System.Globalization;

namespace RigelMonitor.Core.Gpu;

/// <summary>
/// A parsed PDH GPU instance name: <c>pid_1234_luid_0x00000000_0x0000C5E1_phys_0_eng_3_engtype_3D</c>
/// for an engine, the same up to <c>phys_0</c> for process memory (no engine there).
/// </summary>
public readonly record struct GpuInstanceName(int Pid, long Luid, int Phys, int? Engine, string? EngineType)
{
    /// <summary>Parses an engine or process-memory instance name.</summary>
    public static bool TryParse(string text, out GpuInstanceName name)
    {
        name = default;
        var parts = text.Split('_');
        if (parts.Length < 7 || parts[0] != "pid" || parts[2] != "luid" || parts[5] != "phys"
            || !int.TryParse(parts[1], out var pid)
            || !TryHex(parts[3], out var high) || !TryHex(parts[4], out var low)
            || !int.TryParse(parts[6], out var phys))
            return false;

        int? engine = null;
        string? engineType = null;
        if (parts.Length > 7)
        {
            if (parts.Length < 11 || parts[7] != "eng" || parts[9] != "engtype"
                || !int.TryParse(parts[8], out var eng))
                return false;
            engine = eng;
            // Some engine types hold an underscore themselves (Compute_0).
            engineType = string.Join('_', parts[10..]);
        }

        name = new GpuInstanceName(pid, high << 32 | (uint)low, phys, engine, engineType);
        return true;
    }

    private static bool TryHex(string text, out long value)
    {
        value = 0;
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }
}
