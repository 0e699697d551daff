/*
 * Turns changelog text into a list of releases in file order. A line beginning with ## starts a
 * release and is split on '|' into version, date and title. A line beginning with *, ! or + adds a
 * change to the current release. Anything else is dropped, including change lines before the first
 * header. Flush emits the pending release at each header and again at the end.
 */
namespace Weldevo.Core.About;

/// <summary>
/// What the page shows per release: the version it shipped as, when, a title, and the log line kinds — <c>*</c> an improvement,
/// <c>!</c> a fix, <c>+</c> something new.
/// </summary>

using System.Collections.Generic;

public enum ChangeKind
{
    New,
    Improved,
    Fixed,
}

public sealed record Change(ChangeKind Kind, string Text);

public sealed record Release(string Version, string Date, string Title, IReadOnlyList<Change> Changes);

public static class Changelog
{
    /// <summary>
    /// Parses the shared changelog text. Newest release first, matching the file.
    /// Drops any line that isn't a recognised release header or change line rather than guessing at it.
    /// </summary>
    public static IReadOnlyList<Release> Parse(string text)
    {
        var releases = new List<Release>();
        string? version = null, date = null, title = null;
        var changes = new List<Change>();

        void Flush()
        {
            if (version is not null)
            {
                // Copied because the same list is cleared and reused for the next release.
                releases.Add(new Release(version, date!, title!, changes.ToArray()));
            }

            changes.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            // Trimming also strips a carriage return left by splitting on line feeds alone.
            var line = raw.Trim();
            if (line.StartsWith("##", System.StringComparison.Ordinal))
            {
                Flush();
                // Splitting into at most three parts keeps any further '|' in the title: "## 1.2 |
                // spring | Faster | beta" gives version "1.2", date "spring" and title "Faster |
                // beta".
                var parts = line[2..].Split('|', 3);
                version = parts[0].Trim();
                date = parts.Length > 1 ? parts[1].Trim() : "";
                title = parts.Length > 2 ? parts[2].Trim() : "";
            }
            else if (line.Length >= 2 && version is not null)
            {
                ChangeKind? kind = line[0] switch
                {
                    '*' => ChangeKind.Improved,
                    '!' => ChangeKind.Fixed,
                    '+' => ChangeKind.New,
                    _ => null,
                };

                if (kind is { } k)
                {
                    changes.Add(new Change(k, line[1..].Trim()));
                }
            }
        }

        Flush();
        return releases;
    }
}
