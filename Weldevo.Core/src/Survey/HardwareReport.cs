/*
 * Holds a survey report as an immutable record and writes it out in two forms: JSON with a fixed
 * key order, and a '|'-joined fingerprint for comparison. The static GB and OrderGpus helpers turn
 * raw byte counts and detected GPU lists into the whole-number and capped-list values the record's
 * fields hold.
 */
namespace Weldevo.Core.Survey;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// Hardware survey report: an immutable record serialized to indented, LF-terminated JSON and
/// summarized as a fingerprint string.
public sealed record HardwareReport(string App, string OsVersion, string Cpu, int Threads, int RamGB,
                                    IReadOnlyList<SurveyGpu> Gpus, int DiskTotalGB, int DiskFreeGB,
                                    string Tier)
{
    /// Format version, written as the <c>v</c> field of the JSON.
    public const int Version = 1;

    /// Most GPUs kept by <see cref="OrderGpus"/>.
    public const int MaxGpus = 4;

    /// <summary>
    /// Binary gigabyte, 2^30 = 1073741824 bytes. For example, 8589934592 bytes divides to exactly
    /// 8, and 2147483648 bytes gives 2.
    /// </summary>
    private const double Gib = 1024.0 * 1024.0 * 1024.0;

    /// Bytes as whole GiB, capped at 100000. Non-positive input gives 0.
    public static int GB(long bytes)
    {
        if (bytes <= 0)
        {
            return 0;
        }

        // MidpointRounding.AwayFromZero names the half case instead of banker's default, so GB(1.5 GiB)
        // = 2 rather than rounding to even.
        return (int)Math.Min(100_000.0, Math.Round(bytes / Gib, MidpointRounding.AwayFromZero));
    }

    /// The GPUs in their found order, with the first one named <c>usedName</c> moved to the front,
    /// capped at <see cref="MaxGpus"/>. A null or unmatched name leaves the order unchanged.
    public static IReadOnlyList<SurveyGpu> OrderGpus(IReadOnlyList<SurveyGpu> found, string? usedName)
    {
        // The name must match exactly, case included. ReferenceEquals drops only the one instance
        // that was moved, so other GPUs with the same name keep their place. For example, [A, B,
        // C] with "C" becomes [C, A, B].
        IEnumerable<SurveyGpu> ordered = usedName is not null && found.FirstOrDefault(g => g.Name == usedName) is { } first
            ? found.Where(g => !ReferenceEquals(g, first)).Prepend(first)
            : found;
        // The cap is applied after reordering, so a used GPU that was fifth in the list still
        // survives. ToList materializes the lazy query once.
        return ordered.Take(MaxGpus).ToList();
    }

    /// UTF-8 JSON, indented, with <c>\n</c> line endings and non-ASCII text left unescaped.
    public string Json()
    {
        using MemoryStream stream = new();
        // The inner using disposes the writer, which flushes its buffered bytes into the stream
        // before ToArray reads them; otherwise the output could come out empty or cut short.
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions
               {
                   Indented = true,
                   Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
               }))
        {
            // The "os" value is always the literal "windows", whatever OsVersion holds.
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteString("os", "windows");
            writer.WriteString("app", App);
            writer.WriteString("osVersion", OsVersion);
            writer.WriteString("cpu", Cpu);
            writer.WriteNumber("threads", Threads);
            writer.WriteNumber("ramGB", RamGB);
            writer.WriteStartArray("gpus");
            // The GPUs are written in list order, so the GPU that OrderGpus moved to the front
            // appears first in the JSON.
            foreach (var gpu in Gpus)
            {
                writer.WriteStartObject();
                writer.WriteString("name", gpu.Name);
                writer.WriteNumber("vramGB", gpu.VramGB);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // Free disk, App, OsVersion and Tier go into the JSON only; Fingerprint leaves them
            // out, so they don't affect the fingerprint.
            writer.WriteNumber("diskTotalGB", DiskTotalGB);
            writer.WriteNumber("diskFreeGB", DiskFreeGB);
            writer.WriteString("tier", Tier);
            writer.WriteEndObject();
        }
        // The indented writer may emit "\r\n"; normalize to LF.
        return Encoding.UTF8.GetString(stream.ToArray()).ReplaceLineEndings("\n");
    }

    /// CPU, thread count, RAM and total disk, then each GPU as name=VRAM in list order, joined by '|'.
    public string Fingerprint() =>
        string.Join("|", new[]
        {
            Cpu,
            Threads.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RamGB.ToString(System.Globalization.CultureInfo.InvariantCulture),
            DiskTotalGB.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }.Concat(Gpus.Select(g => g.Name + "=" + g.VramGB.ToString(System.Globalization.CultureInfo.InvariantCulture))));
}
