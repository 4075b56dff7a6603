/*
 * Holds a record's display text, shown and copied by OperationalRecordWindow.
 */
namespace Forge.Desktop;

public sealed record OperationalRecordView(
    string RecordType,
    string RecordTitle,
    string RecordSubtitle,
    string RecordBody);
