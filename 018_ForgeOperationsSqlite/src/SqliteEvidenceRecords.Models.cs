/*
 * Immutable record types for evidence data: a reference to one record, a page of such references
 * with a paging value, and a chunk of one record's text with offsets.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Forge.Operations.Sqlite;

public sealed record EvidenceReference(string Collection, Guid RecordId, string Sha256, int TotalCharacters, string Title, string RecordedAt);
public sealed record EvidencePage(string Collection, string Order, long Ceiling, long? NextAfter, IReadOnlyList<EvidenceReference> Records);
public sealed record EvidenceChunk(string Collection, Guid RecordId, string Sha256, int Offset, int? NextOffset, int TotalCharacters, string Text, string Encoding);
