/*
 * Parses a Markdown module inventory into named records of key/value fields. Parse walks the text
 * line by line: a '## Module: name' heading starts a record, and '- Key: value' lines add fields
 * under normalized keys. Further bullet or indented lines extend the most recent field. Entries
 * expose fields as trimmed text or as split lists, and IsPlaceholder lets callers treat filler
 * values as missing.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Forge.Hammer;

internal sealed record ModuleInventoryEntry(string Name, IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// Missing keys give an empty string rather than null.
    /// </summary>
    public string Value(string key) => Fields.TryGetValue(key, out var value) ? value.Trim() : string.Empty;
    /// <summary>
    /// Splits on newlines, '|' and ';', dropping None and anything starting with Unknown: "A; None
    /// | Unknown owner\nB" gives A and B.
    /// </summary>
    public string[] Values(string key) => Value(key).Split(['\r', '\n', '|', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(value => !value.Equals("None", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)).ToArray();
}

internal static class HammerModuleInventory
{
    private static readonly Regex Heading = new("^##\\s+Module:\\s*(.+?)\\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Field = new("^-\\s*([^:]+):\\s*(.*)$", RegexOptions.Compiled);

    public static IReadOnlyList<ModuleInventoryEntry> Parse(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) throw new InvalidDataException("The module inventory is empty.");
        var results = new List<ModuleInventoryEntry>();
        string name = null;
        Dictionary<string, string> fields = null;
        // Adds the record being built, if any; it runs at each new heading and once after the last
        // line, so a heading with no fields still yields a record.
        void Complete()
        {
            if (name == null || fields == null) return;
            results.Add(new ModuleInventoryEntry(name.Trim(), fields));
        }
        string current = null;
        foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            var heading = Heading.Match(line);
            if (heading.Success)
            {
                Complete();
                name = heading.Groups[1].Value;
                fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                current = null;
                continue;
            }
            // Lines before the first heading are skipped, as are blank lines; a blank line does
            // not end the current field.
            if (fields == null || line.Length == 0) continue;
            var match = Field.Match(line);
            if (match.Success)
            {
                current = Normalize(match.Groups[1].Value);
                // A repeated key in one record overwrites the earlier value.
                fields[current] = match.Groups[2].Value.Trim();
            }
            else if (current != null && (line.StartsWith("-") || rawLine.StartsWith(' ') || rawLine.StartsWith('\t')))
            {
                var continuation = line.TrimStart('-', '*', ' ');
                if (continuation.Length > 0) fields[current] = fields[current] + Environment.NewLine + continuation;
            }
        }
        Complete();
        if (results.Count == 0) throw new InvalidDataException("No '## Module: <name>' records were found in the Markdown inventory.");
        // Names are compared case-insensitively, so Core and core clash.
        if (results.GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1)) throw new InvalidDataException("The inventory contains duplicate module names.");
        return results;
    }

    public static bool IsPlaceholder(string value)
    {
        var text = value.Trim();
        // Example: "Unknown (TBD)", "N/A" and "   " all count as placeholders, while
        // "Nonessential" does not, because none must match whole.
        return string.IsNullOrWhiteSpace(text) || text.Equals("none", StringComparison.OrdinalIgnoreCase) || text.Equals("n/a", StringComparison.OrdinalIgnoreCase)
            || text.Equals("unassigned", StringComparison.OrdinalIgnoreCase) || text.StartsWith("unknown", StringComparison.OrdinalIgnoreCase)
            || text.Contains("requires director review", StringComparison.OrdinalIgnoreCase)
            || text.Contains("requires stakeholder verification", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: " Primary Owner(s) " becomes "primary owner s", so Value lookups must use this
    /// form.
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
}
