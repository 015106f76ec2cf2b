/*
 * Journal header: format version, transaction id, UTC creation time and entries.
 */
namespace Belsarel.Rentalor.FileRenaming;
public sealed record RenameJournalHeader(int Version,Guid Transaction,DateTime CreatedUtc,IReadOnlyList<RenameJournalEntry> Entries);
