using System.Text.RegularExpressions;

namespace Forge.AI.Codex;

/// <summary>
/// Reads the Engineering Director's GO wording and the engineer's conclusion. All three checks
/// ignore case; a null or blank text matches none of them.
/// </summary>
public static class CodexDirectivePolicy
{
    /// <summary>
    /// The Director establishes, accepts or corrects durable truth from a completed handoff, e.g.
    /// "For the record: the billing service now runs on host b" or "Accept this handoff as the
    /// baseline". Such a turn records the truth and runs nothing.
    /// </summary>
    public static bool IsAuthoritativeTruthUpdate(string directive) =>
        !string.IsNullOrWhiteSpace(directive) &&
        Regex.IsMatch(directive, @"(?i)\b(for the record|record (this|that|the following)|authoritative (truth|baseline|record|handoff)|source of truth|truth update|accept(ed|ing)? (this|the) (baseline|handoff)|(completed|accepted) handoff|handoff (is )?(complete|accepted)|(correct|update) (the|your) (record|memory))\b");

    /// <summary>
    /// The conclusion says it is unfinished: it opens with PARTIAL DIAGNOSIS or INCOMPLETE, or it
    /// names a partial diagnosis, incomplete work, a remaining step or something not yet done.
    /// "DIAGNOSIS COMPLETE" alone never counts.
    /// </summary>
    public static bool IsIncompleteConclusion(string conclusion) =>
        !string.IsNullOrWhiteSpace(conclusion) &&
        Regex.IsMatch(conclusion, @"(?i)^\s*(partial diagnosis|incomplete)\b|\bpartial diagnosis\b|\bincomplete (work|implementation|diagnosis|investigation)\b|\bremaining (step|action|work)\b|\bnot (yet )?(complete|completed|finished|deployed|verified|validated)\b");

    /// <summary>
    /// The directive allows read-only diagnosis only: it says so ("read-only", "diagnose only",
    /// "do not change ..."), or it asks to diagnose or investigate without asking for any change.
    /// "Diagnose and fix the login error" is therefore not diagnose-only.
    /// </summary>
    public static bool IsDiagnoseOnly(string directive)
    {
        if (string.IsNullOrWhiteSpace(directive)) return false;
        if (Regex.IsMatch(directive, @"(?i)\b(read[- ]only|diagnos(e|is)[- ]only|report only|no changes|(do not|don't|without) (change|changing|modify|modifying|fix|fixing|edit|editing|deploy|deploying|restart|restarting|touch|touching))\b"))
            return true;
        return Regex.IsMatch(directive, @"(?i)\b(diagnose|diagnosis|investigate|root cause|troubleshoot)\b") &&
               !Regex.IsMatch(directive, @"(?i)\b(add|build|change|correct|create|deploy|develop|fix|implement|remove|repair|replace|restart|restore|update|wire)\b");
    }
}
