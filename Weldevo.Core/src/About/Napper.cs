/*
 * Decides when a sleeping cat wakes from a run of timed sounds. Hear first runs Advance to the
 * given time, then adds the toy's Appeal to Curiosity, scaled down by that toy's dullness and by
 * loudness; reaching WakeAt wakes her. BackToSleep raises Grumpiness, which lifts the threshold
 * from 1.0 to 1.6 and, from 2 upward, makes sounds Muffled. Times are seconds on the caller's
 * clock, and Advance ignores any time that is not later than the last one it accepted.
 */
namespace Weldevo.Core.About;

/// <summary>
/// What a sound is worth to the cat right now. Wakes are rare on purpose: it has to be something worth
/// opening your eyes for.
/// </summary>
public enum Toy
{
    Can,
    /// <summary>A bird call or a call whistle.</summary>
    Bird,
    Mouse,
    /// <summary>Paper, then plastic, then paper again. Three different noises off one bag.</summary>
    Bag,
    /// <summary>A bell she has learned means food is coming.</summary>
    Bell,
    Wand,
    /// <summary>The crash that means something has been knocked over.</summary>
    Glass,
    /// <summary>The front door from inside: she knows what a door latching means.</summary>
    Door,
    /// <summary>Your voice, calling for her.</summary>
    Voice
}

public enum Heard
{
    Ignored,
    /// <summary>One ear turns. A twitch, a tail-tip, nothing from where she lies: it may wake her yet.</summary>
    Ears,
    /// <summary>It matters. She gets up.</summary>
    Wakes,
    /// <summary>She is covering her ears.</summary>
    Muffled
}

public readonly record struct Reaction(Heard Kind, double Gain);

/// <summary>
/// Whether a little black cat sleeping on a speaker is awake.
/// </summary>
public sealed class Napper
{
    /// <summary>
    /// Per toy, the dullness level after its last hearing and when that hearing was; Dullness
    /// decays the level from there.
    /// </summary>
    private readonly Dictionary<Toy, (double Level, double At)> _used;

    /// <summary>
    /// All three start at 0. _lastSound starts the fade timer, and _calmFrom starts the grumpiness
    /// countdown, which moves forward 60 seconds per step down.
    /// </summary>
    private double _now, _lastSound, _calmFrom;

    public Napper()
    {
        _used = [];
    }

    /// <summary>
    /// Where the cat's attention has got to: one interested sound does not wake her, a run of
    /// them does.
    /// </summary>
    public double Curiosity { get; private set; }

    /// <summary>
    /// Rises each time she goes back to sleep, and drops by one for every <see cref="CalmAfter"/>
    /// seconds without another sound. Decides whether she wakes at 1.0 or 1.6.
    /// </summary>
    public int Grumpiness { get; private set; }

    public bool Awake { get; private set; }

    public bool CoveringEars => !Awake && Grumpiness >= CoversEarsAt;

    public double WakeAt => Grumpiness > 0 ? GrumpyWake : FirstWake;

    /// <summary>What this sound is worth toward waking her, 0 to 1.</summary>
    public static double Appeal(Toy toy) => toy switch
    {
        Toy.Can or Toy.Bird => 0.55,
        Toy.Mouse or Toy.Bag or Toy.Bell => 0.34,
        Toy.Wand or Toy.Glass or Toy.Door => 0.2,
        _ => 0.12
    };

    /// <summary>
    /// How much this reads as the same sound heard recently.
    /// </summary>
    public double Dullness(Toy toy, double now)
    {
        // A toy never heard is fully fresh. Example: level 0.5 stored at 0; at 19 seconds, 15
        // seconds remain after the 4-second rest, which is one half-life, giving 0.25.
        if (!_used.TryGetValue(toy, out var a)) return 0;
        var since = Math.Max(0, now - a.At - DullRestAfter);
        return a.Level * Math.Pow(0.5, since / DullHalfLife);
    }

    /// <summary>
    /// Something made a sound near her.
    /// </summary>
    public Reaction Hear(Toy toy, double now, double loudness = 1)
    {
        Advance(now);
        _lastSound = now;
        _calmFrom = now;

        // Both early returns come after the timers are reset, so sounds made while she is awake or
        // covering her ears still stop the fade and keep grumpiness from stepping down.
        if (Awake) return new Reaction(Heard.Ignored, 0);

        if (CoveringEars) return new Reaction(Heard.Muffled, 0);

        var dull = Dullness(toy, now);
        var gain = Appeal(toy) * (1 - dull) * Math.Clamp(loudness, 0, 1);

        // Spoken sounds get duller too, but slowly: she does stir at her own name. Everything else
        // trains to nothing.
        _used[toy] = (Math.Min(1, dull + DullStep(toy)), now);

        // Example from rest, all at the same moment: a Can adds 0.55 and leaves Can at dullness
        // 0.5; a second Can adds 0.275 (total 0.825, Ears), while a Bird in its place adds 0.55
        // and wakes her at 1.1.
        Curiosity += gain;

        // The tolerance lets a total that reaches the threshold only within floating-point
        // rounding still wake her.
        if (Curiosity < WakeAt - 1e-9) return new Reaction(Heard.Ears, gain);

        Awake = true;
        Curiosity = 0;
        return new Reaction(Heard.Wakes, gain);
    }

    /// <summary>
    /// She goes back down, and the next noise has to do more to wake her.
    /// </summary>
    public void BackToSleep(double now)
    {
        Advance(now);
        Awake = false;
        Grumpiness++;

        _lastSound = now;
        _calmFrom = now;
    }

    /// <summary>
    /// Seconds pass: after <see cref="FadeAfter"/> seconds of quiet the curiosity fades steadily, and
    /// grumpiness steps down once per <see cref="CalmAfter"/> seconds without a sound.
    /// </summary>
    public void Advance(double now)
    {
        if (now - _now <= 0) return;

        // Only time more than FadeAfter past the last sound fades, and the difference of the two
        // clipped spans is this step's share. Example: last sound at 0, advancing from 1 to 5
        // gives 0 and 3, so curiosity drops by 0.24.
        var kept1 = Math.Max(0, _now - _lastSound - FadeAfter);
        var kept2 = Math.Max(0, now - _lastSound - FadeAfter);

        Curiosity = Math.Max(0, Curiosity - FadePerSecond * (kept2 - kept1));

        _now = now;

        // Steps down once per whole 60 seconds of quiet while she is asleep, so a long gap takes
        // several steps at once.
        while (!Awake && Grumpiness > 0 && now - _calmFrom >= CalmAfter)
        {
            Grumpiness--;
            _calmFrom += CalmAfter;
        }
    }

    private static double DullStep(Toy toy) => toy == Toy.Voice ? 0.04 : 0.5;

    public const double FirstWake = 1;
    public const double GrumpyWake = 1.6;
    public const int CoversEarsAt = 2;

    public const double FadeAfter = 2;
    public const double FadePerSecond = 0.08;

    public const double DullRestAfter = 4;
    public const double DullHalfLife = 15;
    public const double CalmAfter = 60;
}

#if REPEATED_COPY // a repeat of the type in Changelog.cs; left out of the build
public enum ChangeKind { New, Improved, Fixed }
#endif
