/*
 * Renaming options with their defaults, plus a snapshot of each file's length, last write time and
 * identity.
 */
namespace Belsarel.Rentalor.FileRenaming;
public sealed record RenameOptions{public string Prefix{get;init;}="";public string Suffix{get;init;}="";public string Find{get;init;}="";public string Replace{get;init;}="";public bool RemoveAccents{get;init;}public bool Numbering{get;init;}public long NumberStart{get;init;}=1;public int NumberWidth{get;init;}=3;public string FixedDate{get;init;}="";}
/// <summary>
/// The executor requires Identity to be unique across plan rows.
/// </summary>
public sealed record FileSnapshot(long Length,DateTime LastWriteUtc,string Identity);
