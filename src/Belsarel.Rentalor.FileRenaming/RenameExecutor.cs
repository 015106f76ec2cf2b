/*
 * Applies a previewed rename plan as a journaled two-phase transaction. After validation, a handle
 * is opened for each file and a JSON-lines journal header listing every entry is written before
 * anything moves. Each file goes first to a hidden stage name in its own folder, then to its
 * target, with each move journaled. On failure or cancellation, files are walked back through
 * their stage names and the outcome is recorded.
 */
namespace Belsarel.Rentalor.FileRenaming;
using System.Text.Json;
public sealed class RenameExecutor
{
 /// <summary>
 /// Copies the options, rows and error lists before the background work starts, so later changes to
 /// the caller's plan do not reach the execution.
 /// </summary>
 public Task<RenameExecutionResult> ExecuteAsync(RenamePlan plan,string journalDirectory,IProgress<RenameProgress>? progress=null,CancellationToken token=default){ArgumentNullException.ThrowIfNull(plan);var frozen=new RenamePlan(plan.Options with {},plan.Rows.Select(row=>row with {Errors=row.Errors.ToArray()}).ToArray());return Task.Run(()=>Execute(frozen,journalDirectory,progress,token),token);}
 /// <summary>
 /// Every row is validated, Unchanged ones included, but only Rename rows execute; duplicate paths
 /// are compared case-insensitively, so rows differing only in case are rejected.
 /// </summary>
 private static RenameExecutionResult Execute(RenamePlan plan,string journalDirectory,IProgress<RenameProgress>? progress,CancellationToken token){token.ThrowIfCancellationRequested();if(plan.Rows.Count<1||plan.Rows.Count>1000||plan.HasConflicts)throw new ArgumentException("Érvényes, ütközésmentes előnézet szükséges.");if(!Path.IsPathFullyQualified(journalDirectory))throw new ArgumentException("Teljes naplómappa szükséges.");var rows=plan.Rows.Where(row=>row.Action==RenameAction.Rename).ToArray();if(rows.Length==0)throw new ArgumentException("Nincs alkalmazható névváltoztatás.");var oldPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var newPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var identities=new HashSet<string>(StringComparer.Ordinal);foreach(var row in plan.Rows){if(!Path.IsPathFullyQualified(row.OldFullPath)||row.NewFullPath is null||!Path.IsPathFullyQualified(row.NewFullPath)||row.Snapshot?.Identity is null||row.Errors.Count>0||!Enum.IsDefined(row.Action))throw new ArgumentException("Hiányos előnézeti sor.");if((row.Action==RenameAction.Unchanged)!=string.Equals(row.OldFullPath,row.NewFullPath,StringComparison.Ordinal))throw new ArgumentException("Az előnézeti állapot nem egyezik a fájlnevekkel.");if(!oldPaths.Add(Path.GetFullPath(row.OldFullPath))||!newPaths.Add(Path.GetFullPath(row.NewFullPath))||!identities.Add(row.Snapshot.Identity))throw new ArgumentException("Ismétlődő forrás, cél vagy fájlazonosító.");if(!string.Equals(Path.GetDirectoryName(row.OldFullPath),Path.GetDirectoryName(row.NewFullPath),StringComparison.OrdinalIgnoreCase)||RenamePlanner.NameErrors(Path.GetFileName(row.NewFullPath)).Count>0)throw new ArgumentException("A névváltoztatás nem léphet másik mappába.");}
 // The stage name joins the transaction id and row index, e.g. index 2 gives
 // .belsarel-rename-<id>-2.stage beside the source.
 var transaction=Guid.NewGuid();var entries=rows.Select((row,index)=>new RenameJournalEntry(row.OldFullPath,row.NewFullPath,Path.Combine(Path.GetDirectoryName(row.OldFullPath)!,$".belsarel-rename-{transaction:N}-{index}.stage"),row.Snapshot!)).ToArray();var handles=new List<NativeRenameHandle>();JournalWriter? journal=null;
 try{foreach(var entry in entries){token.ThrowIfCancellationRequested();handles.Add(new NativeRenameHandle(entry.OriginalPath,entry.Snapshot));}
 // A target that is another row's source is allowed, since that file leaves for its stage name
 // first; this lets swaps like a->b with b->a succeed.
 foreach(var entry in entries)if(!oldPaths.Contains(entry.TargetPath)&&(File.Exists(entry.TargetPath)||Directory.Exists(entry.TargetPath)))throw new IOException("A cél megjelent az előnézet óta. Készíts új előnézetet.");
 // Failures up to this point propagate with no file renamed.
 Directory.CreateDirectory(journalDirectory);var journalPath=Path.Combine(Path.GetFullPath(journalDirectory),transaction.ToString("N")+".jsonl");journal=new JournalWriter(journalPath,new RenameJournalHeader(1,transaction,DateTime.UtcNow,entries));
     // Progress counts two steps per file: with 3 files, this phase reports 1 to 3 of 6.
     try{for(var i=0;i<handles.Count;i++){token.ThrowIfCancellationRequested();handles[i].RenameTo(entries[i].TemporaryPath);journal.Append(new{record="moved",index=i,path=handles[i].CurrentPath});progress?.Report(new RenameProgress(i+1,handles.Count*2,"Előkészítés"));}
     for(var i=0;i<handles.Count;i++){token.ThrowIfCancellationRequested();handles[i].RenameTo(entries[i].TargetPath);journal.Append(new{record="moved",index=i,path=handles[i].CurrentPath});progress?.Report(new RenameProgress(handles.Count+i+1,handles.Count*2,"Átnevezés"));}
     // If only the completion record fails, the renames stand and success is still returned.
     try{journal.Append(new{record="completed"});}
     catch(IOException)
     {return new RenameExecutionResult(true,false,false,false,journalPath,Locations(entries,handles),"Az átnevezés elkészült, de a napló lezárása nem sikerült. A végleges fájlnevek érvényesek.");}
     return new RenameExecutionResult(true,false,false,false,journalPath,Locations(entries,handles),"Az átnevezés elkészült.");}
     catch(Exception exception)
     {
 // Files past their stage return to it first, freeing original names other files may hold; then
 // all move to their originals. Single failures are ignored and judged afterwards by CurrentPath.
 for(var i=0;i<handles.Count;i++)if(handles[i].CurrentPath!=entries[i].OriginalPath&&handles[i].CurrentPath!=entries[i].TemporaryPath)try{handles[i].RenameTo(entries[i].TemporaryPath);}catch(Exception){}
 for(var i=0;i<handles.Count;i++)if(handles[i].CurrentPath!=entries[i].OriginalPath)try{handles[i].RenameTo(entries[i].OriginalPath);}catch(Exception){}
     var allRestored=handles.Select((handle,index)=>handle.CurrentPath==entries[index].OriginalPath).All(value=>value);
     var locations=Locations(entries,handles);
     // The journal may be unwritable here, so this record is best effort.
     try{journal.Append(new{record=allRestored?"rolledBack":"recoveryRequired",locations});}catch(Exception){}
     return new RenameExecutionResult(false,exception is OperationCanceledException,allRestored,!allRestored,journalPath,locations,allRestored?"A művelet megszakadt; az eredeti fájlnevek visszaálltak.":"Az átnevezés részben visszaállítható. A napló tartalmazza a fájlok helyét; helyreállítás szükséges.");}}
 finally{journal?.Dispose();foreach(var handle in handles)handle.Dispose();}}

 private static IReadOnlyList<RenameLocation> Locations(IReadOnlyList<RenameJournalEntry> entries,IReadOnlyList<NativeRenameHandle> handles)=>entries.Select((entry,index)=>new RenameLocation(entry.OriginalPath,entry.TargetPath,handles[index].CurrentPath)).ToArray();

 internal sealed class JournalWriter:IDisposable
 {
 readonly FileStream file;
 public JournalWriter(string path,RenameJournalHeader header)
 {
 file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.WriteThrough);
 try{Append(header);}
 catch{file.Dispose();throw;}
 }
 public void Append(object record)
 {
 // Each record is one JSON line flushed to disk; a write that would pass 64 MiB is refused.
 var data=JsonSerializer.SerializeToUtf8Bytes(record);if(file.Position+data.Length+1>64*1024*1024)throw new IOException("A helyreállítási napló túl nagy.");file.Write(data);file.WriteByte(10);file.Flush(true);
 }
 public void Dispose()=>file.Dispose();
 }
}
