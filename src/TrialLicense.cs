/*
 * Works out how much of a one-day trial remains, from a first-start time kept in a JSON file under
 * local application data.
 */
using System.Text.Json;

namespace GameMicMixer;

public static class TrialLicense
{
    public static readonly TimeSpan Duration = TimeSpan.FromDays(1);

    public static TimeSpan Remaining(DateTimeOffset started, DateTimeOffset now)
    {
        var elapsed = now - started;
        // A stored start in the future, or a full day already passed, gives zero; 6 hours in gives
        // 18 hours.
        return elapsed < TimeSpan.Zero || elapsed >= Duration ? TimeSpan.Zero : Duration - elapsed;
    }

    public static TimeSpan GetRemaining()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zallario", "DeltaMusicBox");
        var file = Path.Combine(directory, "trial.json");
        var now = DateTimeOffset.UtcNow;
        Stamp stamp;
        try { stamp = File.Exists(file) ? JsonSerializer.Deserialize<Stamp>(File.ReadAllText(file)) ?? new Stamp(now) : new Stamp(now); }
        catch { stamp = new Stamp(now); }
        Directory.CreateDirectory(directory);
        // A missing file is created on first run; content that can't be read falls back to now but
        // is not saved.
        if (!File.Exists(file)) File.WriteAllText(file, JsonSerializer.Serialize(stamp));
        return Remaining(stamp.FirstStartedUtc, now);
    }

    private sealed record Stamp(DateTimeOffset FirstStartedUtc);
}
