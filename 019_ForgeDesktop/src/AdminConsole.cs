/*
 * Holds a handoff memory record, a view model that moves one interview answer between draft,
 * promoted and rejected states before exporting it as a KnowledgeAnswer, and a static formatter
 * that renders timestamps in the machine's local zone. The formatter keeps no state of its own.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Desktop
{
/// <summary>
/// Immutable value record, so two entries are equal when all five fields match.
/// </summary>
public sealed record BotHandoffCriticalMemory(
    string Id,
    string Category,
    string Title,
    string Answer,
    bool ProtectedMemory);
public sealed partial class InterviewAnswerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _answer = string.Empty;

    /// <summary>
    /// Starts at 1; Edit adds one per call.
    /// </summary>
    [ObservableProperty]
    private int _version = 1;

    [ObservableProperty]
    private KnowledgeDisposition _disposition = KnowledgeDisposition.Draft;

    [ObservableProperty]
    private string _reviewNotes = string.Empty;

    public InterviewAnswerViewModel(string id, string section, string question, bool isProtected = false)
    {
        Id = id;
        Section = section;
        Question = question;
        IsProtected = isProtected;
    }

    public string Id { get; }
    public string Section { get; }
    public string Question { get; }
    public bool IsProtected { get; }

    [RelayCommand]
    private void Promote()
    {
        Disposition = KnowledgeDisposition.Promoted;
    }

    [RelayCommand]
    private void Reject()
    {
        Disposition = KnowledgeDisposition.Rejected;
    }

    [RelayCommand]
    private void Edit()
    {
        // Editing bumps the version and resets the answer to Draft, so an answer promoted at
        // version 2 becomes a version 3 draft.
        Version += 1;
        Disposition = KnowledgeDisposition.Draft;
    }

    public KnowledgeAnswer ToRecord()
    {
        // The answer is trimmed, and review notes that are only whitespace export as null rather
        // than an empty string.
        return new KnowledgeAnswer(
            Id,
            Section,
            Question,
            Answer.Trim(),
            Version,
            Disposition,
            string.IsNullOrWhiteSpace(ReviewNotes) ? null : ReviewNotes.Trim(),
            IsProtected);
    }

}
/// <summary>
/// Single place the desktop turns persisted record timestamps into text.
/// Always formats in the machine's local time zone with its abbreviation.
/// </summary>
public static class ServerLocalTime
{
    /// <summary>
    /// Project a DateTimeOffset into the machine's time zone for display.
    /// </summary>
    public static string Format(DateTimeOffset value)
    {
        // ConvertTime keeps the same instant and shifts it to the local offset; the g pattern
        // prints the current culture's short date and time.
        var local = TimeZoneInfo.ConvertTime(value, TimeZoneInfo.Local);
        return $"{local:g} {Abbreviation(local.DateTime)}";
    }

    public static string Format(DateTime value)
    {
        // A value tagged Local passes through as-is; Utc and Unspecified
        // values are read as UTC.
        var localized = value.Kind switch
        {
            DateTimeKind.Utc => new DateTimeOffset(value, TimeSpan.Zero),
            DateTimeKind.Local => new DateTimeOffset(value),
            _ => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc), TimeSpan.Zero),
        };
        return Format(localized);
    }

    private static string Abbreviation(DateTime local)
    {
        var isDst = TimeZoneInfo.Local.IsDaylightSavingTime(local);
        // Only these zone ids get letter abbreviations, picked by whether that local time falls in
        // daylight saving.
        return TimeZoneInfo.Local.Id switch
        {
            "Eastern Standard Time" => isDst ? "EDT" : "EST",
            "Central Standard Time" => isDst ? "CDT" : "CST",
            "Mountain Standard Time" => isDst ? "MDT" : "MST",
            "Pacific Standard Time" => isDst ? "PDT" : "PST",
            "UTC" => "UTC",
            _ => UtcOffset(local),
        };
    }

    private static string UtcOffset(DateTime local)
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(local);
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        // Duration drops the sign, which is added separately, so an offset of -03:00 gives
        // UTC-03:00 and +05:30 gives UTC+05:30.
        return $"UTC{sign}{offset.Duration():hh\\:mm}";
    }
}
}
