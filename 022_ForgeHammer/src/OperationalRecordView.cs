/*
 * Immutable text of one operational record, shown and copied by OperationalRecordWindow.
 */
namespace Forge.Hammer;

public sealed record OperationalRecordView(
    string RecordType,
    string RecordTitle,
    string RecordSubtitle,
    string RecordBody);
