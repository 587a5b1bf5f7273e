/*
 * Polls a receipt folder for .txt files, reads each line as a command and runs every file in turn
 * through CommandService as a file transaction. A file is moved into its own claim directory under
 * Processing, its Transaction is written there as result.json, and a response file goes to
 * Response unless the result needs review. The claim directory is then moved to History. While a
 * file runs, a lease blocks manual commands and CurrentFile names it. FolderQueueStatus counts
 * waiting files for display.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace MinoVio.Core;
public sealed class FolderBridge(CommandService commands) {
	private readonly CommandService commands=commands; private string? currentFile;
	public event Action<string>? Message; public event Action? ProcessingChanged;
	public string? CurrentFile=>Volatile.Read(ref currentFile);
	private void SetCurrentFile(string? name){Volatile.Write(ref currentFile,name);ProcessingChanged?.Invoke();}
	/// <summary>
	/// Strips a leading BOM, splits on any line ending and drops blank lines; "A\r\n\r\nB\n" gives
	/// ["A","B"].
	/// </summary>
	public static string[] ReadCommands(string text)=>text.TrimStart('\uFEFF').Split(["\r\n","\n","\r"],StringSplitOptions.RemoveEmptyEntries).Where(s=>!string.IsNullOrWhiteSpace(s)).ToArray();
	public Task RunAsync(string root,Uri endpoint,string token,CancellationToken cancellationToken)
		=>RunAsync(BridgeFolders.FromRoot(root),endpoint,token,cancellationToken);
	public async Task RunAsync(BridgeFolders configured,Uri endpoint,string token,CancellationToken cancellationToken){
		var folders=configured.Normalize(); folders.EnsureCreated();
		// The lock file is held with FileShare.None for the whole run, so a second bridge cannot
		// open it on the same receipt folder.
		using var exclusive=new FileStream(Path.Combine(folders.Receipt,".minovio.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
		while(!cancellationToken.IsCancellationRequested){
			foreach(var path in Directory.EnumerateFiles(folders.Receipt,"*.txt").OrderBy(path=>path,StringComparer.Ordinal)){
				cancellationToken.ThrowIfCancellationRequested();
				// Files written in the last 2 seconds are skipped, so a file still being written
				// is picked up on a later pass.
				var info=new FileInfo(path); if(DateTime.UtcNow-info.LastWriteTimeUtc<TimeSpan.FromSeconds(2)) continue;
				string text;
				try{
					using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None);
					if(input.Length>2097152) throw new InvalidDataException("Fișierul depășește 2 MB: "+info.Name);
					using var reader=new StreamReader(input,new UTF8Encoding(false,true),true);
					text=await reader.ReadToEndAsync(cancellationToken);
				}catch(IOException){continue;}
				if(ReadCommands(text).Length==0) throw new InvalidDataException("Fișier gol: "+info.Name);
				var claim=Path.Combine(folders.Processing,Guid.NewGuid().ToString("N")); Directory.CreateDirectory(claim);
				string claimed=Path.Combine(claim,info.Name);
				// The lease starts before the move, so manual commands are blocked from the moment
				// of the claim, and it ends in finally.
				var processing=commands.BeginFileProcessing();
				try{
					// If the move fails, the empty claim directory is removed before rethrowing.
					try{File.Move(path,claimed);}catch{Directory.Delete(claim);throw;}
					SetCurrentFile(info.Name);
					// The file is read again after the move because its content may have changed
					// between the first read and the claim.
					using(var claimedInput=new FileStream(claimed,FileMode.Open,FileAccess.Read,FileShare.None)){
						if(claimedInput.Length>2097152) throw new InvalidDataException("Fișierul depășește 2 MB: "+info.Name);
						using var reader=new StreamReader(claimedInput,new UTF8Encoding(false,true),true);
						text=await reader.ReadToEndAsync();
					}
					var result=await commands.ExecuteFileAsync(endpoint,ReadCommands(text),"Fișier: "+info.Name,token);
					var resultJson=JsonSerializer.Serialize(result,ConnectJson.Default.Transaction);
					ConnectStore.AtomicWrite(Path.Combine(claim,"result.json"),resultJson);
					// A result that needs review gets no response file; its Transaction is kept
					// only in result.json in History.
					if(!result.NeedsReview) ConnectStore.AtomicWrite(Path.Combine(folders.Response,info.Name),FiscalCommands.ResponseText(result.Reply));
					Directory.Move(claim,Path.Combine(folders.History,Path.GetFileName(claim)));
					Message?.Invoke(result.NeedsReview?info.Name+": rezultat neconfirmat. Se continuă cu următorul fișier.":$"{info.Name}: {result.Outcome}");
				}finally{processing.Dispose();SetCurrentFile(null);}
			}
			await Task.Delay(TimeSpan.FromSeconds(2),cancellationToken);
		}
	}
}
public sealed record FolderQueueStatus(int? WaitingCount,string? CurrentFile,string? Error=null){
	public static FolderQueueStatus Capture(BridgeFolders folders,string? currentFile)
		=>TryCount(folders.Receipt,out int waiting,out string? error)
			? new FolderQueueStatus(waiting,currentFile)
			: new FolderQueueStatus(null,currentFile,
				"Coada nu poate fi citită: "+error);
	/// <summary>
	/// A missing folder counts as zero waiting files, while access errors give a null count with
	/// the error text.
	/// </summary>
	private static bool TryCount(string folder,out int count,out string? error){
		error=null;
		try{count=Directory.EnumerateFiles(folder,"*.txt").Count();return true;}
		catch(DirectoryNotFoundException){count=0;return true;}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){count=0;error=ex.Message;return false;}
	}
}
