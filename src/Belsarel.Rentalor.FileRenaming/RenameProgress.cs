/*
 * Progress report: Completed of Total items, with a stage label.
 */
namespace Belsarel.Rentalor.FileRenaming;

public sealed record RenameProgress(int Completed, int Total, string Stage);
