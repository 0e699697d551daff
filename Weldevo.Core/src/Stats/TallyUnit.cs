/*
 * Zh, Ja and Ko each have their own counting unit; everything else counts Word.
 */
namespace Weldevo.Core.Stats;

/// <summary>What counts as one of something, per language.</summary>
public enum TallyUnit
{
    Zh,
    Ja,
    Ko,
    Word
}
