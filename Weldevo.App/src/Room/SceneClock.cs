namespace Weldevo.App.Room;

/// <summary>
/// <para>
/// A scene clock: a pulse and “now in seconds”. Keyframes, holds and waits are written
/// against this clock rather than against <c>Stopwatch</c> or <c>Task.Delay</c>.
/// </para>
/// <para>
/// Scene code awaits <see cref="NextFrame"/> / <see cref="Delay"/> and polls
/// <see cref="Now"/>; nothing in it reads wall-clock time.
/// </para>
/// </summary>
internal sealed class SceneClock
{
    private readonly List<(double At, TaskCompletionSource Tcs)> _waits = new();
    private List<TaskCompletionSource> _frame = new();

    /// <summary>Scene-local now, in seconds since the scene began.</summary>
    public double Now { get; private set; }

    /// <summary>Seconds elapsed on the last tick.</summary>
    public double Delta { get; private set; }

    /// <summary>Advance one pulse.</summary>
    /// <param name="seconds">
    /// Pulse length, in seconds. Clamped to <c>[0, 0.1]</c> — a debugger break, a window
    /// drag, or a full-screen transition schedules a huge gap between pulses, and a cat
    /// must not take the gap as one enormous step.
    /// </param>
    public void Tick(double seconds)
    {
        Delta = Math.Clamp(seconds, 0, 0.1);
        Now += Delta;

        var frame = _frame;
        _frame = new List<TaskCompletionSource>();
        foreach (var tcs in frame) tcs.TrySetResult();

        var due = _waits.Where(w => w.At <= Now).ToList();
        _waits.RemoveAll(w => w.At <= Now);
        foreach (var (_, tcs) in due) tcs.TrySetResult();
    }

    /// <summary>Resolves on the next pulse; throws if <paramref name="ct"/> is cancelled.</summary>
    public Task NextFrame(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var tcs = new TaskCompletionSource();
        _frame.Add(tcs);
        return tcs.Task.WaitAsync(ct);
    }

    /// <summary>Resolves once <see cref="Now"/> has reached <c>Now + seconds</c>.</summary>
    public Task Delay(double seconds, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var tcs = new TaskCompletionSource();
        _waits.Add((Now + seconds, tcs));
        return tcs.Task.WaitAsync(ct);
    }

    /// <summary>
    /// Calls <paramref name="apply"/> with eased progress from 0 to 1, once per pulse for
    /// <paramref name="seconds"/> of scene time. The easing defaults to <see cref="Ease.InOut"/>.
    /// </summary>
    public async Task Tween(double seconds, Action<double> apply,
        Func<double, double>? ease = null, CancellationToken ct = default)
    {
        ease ??= Ease.InOut;
        var start = Now;
        apply(ease(0));
        while (Now - start < seconds)
        {
            await NextFrame(ct);
            apply(ease(Math.Clamp((Now - start) / seconds, 0, 1)));
        }
        apply(ease(1));
    }
}

/// <summary>Unit-range easing shapes mapping linear progress to shaped motion.</summary>
internal static class Ease
{
    /// <summary>Identity.</summary>
    public static double Linear(double t) => t;

    /// <summary>Landing: fast at first, gentler as it settles.</summary>
    public static double Out(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>Leaving: gentler at first, faster as it departs.</summary>
    public static double In(double t) => t * t * t;

    /// <summary>Gentle at both ends, faster in the middle.</summary>
    public static double InOut(double t)
        => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    /// <summary>Goes past the target before coming to rest on it.</summary>
    public static double Back(double t)
        => 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);

    /// <summary>0 → 1 → 0 over normalized time, for pops and squashes that return home.</summary>
    public static double Bump(double t) => Math.Sin(Math.PI * t);

    /// <summary>Linear interpolation, <c>t = 0</c> meaning <paramref name="a"/>.</summary>
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
