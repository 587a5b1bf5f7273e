/*
 * Runs fiscal commands against the API one call at a time and journals each one as a Transaction
 * in the ConnectStore, first as Sending and then with its final outcome. Callers from the folder
 * bridge take a lease through BeginFileProcessing, and manual calls are refused while any lease is
 * open. File calls skip that check but still queue on the same gate. Each final save raises
 * Changed, and ReconcileAsync later moves a transaction that needs review to Reconciled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Core;

public sealed class CommandService {
	private IFiscalApiClient Api;
	private readonly ConnectStore Store;
	/// <summary>
	/// Every send, status probe and reconcile holds this gate, so this instance never runs two API
	/// calls or journal updates at once.
	/// </summary>
	private readonly SemaphoreSlim Gate = new(1, 1);
	/// <summary>
	/// Counts open leases rather than holding a flag, so with two overlapping leases manual calls
	/// stay blocked until both are disposed.
	/// </summary>
	private int processingFiles;
	public const string ProcessingFileMessage = "Se procesează un bon. Operațiunile manuale sunt blocate până la finalizarea lui.";
	public CommandService(IFiscalApiClient api, ConnectStore store) => (Api, Store) = (api, store);
	public bool IsProcessingFile => Volatile.Read(ref processingFiles) != 0;
	public event Action? Changed;
	internal IDisposable BeginFileProcessing() {
		Interlocked.Increment(ref processingFiles);
		return new FileProcessingLease(this);
	}
	private sealed class FileProcessingLease(CommandService owner): IDisposable {
		private readonly CommandService Owner = owner;
		private int disposed;
		public void Dispose() {
			// The exchange lets only the first Dispose decrement, so disposing a lease twice
			// cannot push the counter below the other open leases.
			if(Interlocked.Exchange(ref disposed,1)==0) Interlocked.Decrement(ref Owner.processingFiles);
		}
	}
	private void EnsureManualAllowed() {
		if(IsProcessingFile) throw new InvalidOperationException(ProcessingFileMessage);
	}
	public async Task<ApiReply?> CheckConnectionWhenIdleAsync(Uri endpoint,int deviceId,string? token,CancellationToken cancellationToken){
		// A zero timeout makes the status probe return null at once when the gate is busy, instead
		// of queuing behind a long report or a file.
		if(!await Gate.WaitAsync(0,cancellationToken)) return null;
		try{
			if(IsProcessingFile) return null;
			return await Api.SendAsync(endpoint,FiscalCommands.Target(["STATUS^"],deviceId),token,cancellationToken);
		}finally{Gate.Release();}
	}
	public Task<Transaction> ExecuteAsync(Uri endpoint,string[] commands,string source,string? token=null,CancellationToken cancellationToken=default)
		=> ExecuteCommandsAsync(endpoint,commands,source,token,cancellationToken);
	internal Task<Transaction> ExecuteFileAsync(Uri endpoint,string[] commands,string source,string token)
		=> ExecuteCommandsAsync(endpoint,commands,source,token,CancellationToken.None,true);
	private Task<Transaction> ExecuteCommandsAsync(Uri endpoint,string[] commands,string source,string? token,CancellationToken cancellationToken,bool fromFile=false){
		if(commands.Length == 0||commands.All(string.IsNullOrWhiteSpace))
			throw new ArgumentException("Fișierul nu conține comenzi.");
		var readOnly=FiscalCommands.IsReadOnly(commands);
		// Any command starting with MF^, JE^ or RF^ marks the batch as a report, which raises the
		// timeout from 60 seconds to 10 minutes.
		var report=commands.Any(c=>c.StartsWith("MF^",StringComparison.Ordinal)||c.StartsWith("JE^",StringComparison.Ordinal)||c.StartsWith("RF^",StringComparison.Ordinal));
		return ExecuteCoreAsync(
			endpoint,commands,source,readOnly,report,
			ct=>Api.SendAsync(endpoint,commands,token,ct),cancellationToken,fromFile);
	}
	public Task<Transaction> ReadReportAsync(Uri endpoint,ReportOptions options,int deviceId,string? token=null,CancellationToken cancellationToken=default){
		var selection=options.ReadSelection();
		if(deviceId<0) throw new ArgumentException("ID-ul echipamentului trebuie să fie pozitiv sau 0.");
		// Direct report reading needs the client to also implement IFiscalReportApiClient;
		// otherwise the call fails before touching the gate or the journal.
		if(Api is not IFiscalReportApiClient reports)
			throw new InvalidOperationException("Clientul API nu permite citirea directă a rapoartelor.");
		string requestBody=JsonSerializer.Serialize(selection,ConnectJson.Default.ReportReadSelection);
		return ExecuteCoreAsync(
			endpoint,FiscalCommands.Target([options.Kind+" JSON\n"+requestBody],deviceId),
			"Citire "+options.Kind+" (API)",true,true,
			ct=>reports.ReadReportAsync(endpoint,options.Kind,selection,deviceId,token,ct),
			cancellationToken);
	}
	public Task<Transaction> ExportAnafAsync(Uri endpoint,ReportOptions options,int deviceId,string? token=null,CancellationToken cancellationToken=default,IProgress<AnafTransferProgress>? progress=null){
		var selection=AnafDownload.Selection(options);
		string folder=AnafDownload.ValidateLocalFolder(options.OutputPath);
		if(deviceId<0) throw new ArgumentException("ID-ul echipamentului trebuie să fie pozitiv sau 0.");
		if(Api is not IFiscalAnafApiClient downloads)
			throw new InvalidOperationException("Clientul API nu permite descărcarea ANAF.");
		string requestBody=JsonSerializer.Serialize(selection,ConnectJson.Default.AnafReadSelection);
		return ExecuteCoreAsync(
			endpoint,FiscalCommands.Target(["RF JSON\n"+requestBody],deviceId),
			"Export ANAF (API)",true,true,
			async ct=>{
				var result=await downloads.DownloadAnafAsync(endpoint,selection,deviceId,token,ct,progress);
				// A download the API did not accept is returned as is, so nothing is written to
				// the local folder.
				if(!result.Reply.ReceiptStatus) return result.Reply;
				try{
					string archiveName=ReportExportName.Anaf(options,result.DeviceSerial,result.DeviceId);
					string saved=await Task.Run(()=>AnafDownload.Save(result.Content??[],folder,progress,archiveName));
					// The listing leaves out the archive and sorts the remaining names, and the
					// archive is appended last in the message.
					string[] names=Directory.GetFiles(saved).Select(Path.GetFileName).Where(name=>name!=archiveName).OrderBy(name=>name).ToArray()!;
					return new ApiReply(true,"0","","",
						"Export ANAF salvat local:\r\n"+saved
						+$"\r\n\r\nFișiere salvate ({names.Length}):\r\n"
						+string.Join("\r\n",names.Select(name=>"Salvat · "+name))
						+"\r\nSalvat · "+archiveName,
						ExportFolder:saved,
						ExportFileName:archiveName);
				}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException){
					// Local save errors become a failed reply, so the transaction is journaled as
					// Rejected instead of throwing.
					return new ApiReply(false,"","ANAF_LOCAL_SAVE_FAILED",ex.Message,"");
				}
			},cancellationToken);
	}
	private async Task<Transaction> ExecuteCoreAsync(Uri endpoint,string[] commands,string source,bool readOnly,bool report,Func<CancellationToken,Task<ApiReply>> send,CancellationToken cancellationToken,bool fromFile=false){
		// The check runs here to fail fast without waiting on the gate, and again after acquiring
		// it because a file lease may have started meanwhile.
		if(!fromFile) EnsureManualAllowed();
		await Gate.WaitAsync(cancellationToken);
		try {
			if(!fromFile) EnsureManualAllowed();
			cancellationToken.ThrowIfCancellationRequested();
			var id=Guid.NewGuid().ToString("N");
			// The pending record is saved before sending, so if the process stops mid-call the
			// journal still shows a Sending transaction.
			var pending=new Transaction(id,DateTimeOffset.UtcNow,source,endpoint.AbsoluteUri,commands.ToArray(),Outcome.Sending,null,readOnly);
			Store.Save(pending);
			Transaction final;
			try{
				using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				// The linked source ends the send either on the caller's token or on the report or
				// default timeout, whichever comes first.
				timeout.CancelAfter(report? TimeSpan.FromMinutes(10):TimeSpan.FromSeconds(60));
				var reply=await send(timeout.Token);
				// For state-changing commands an UNKNOWN error code wins even over ReceiptStatus
				// true; read-only commands ignore it and use ReceiptStatus alone.
				bool unknown = reply.ErrorCode?.Contains("UNKNOWN",StringComparison.OrdinalIgnoreCase)==true;
				// For state-changing commands, an error code containing UNKNOWN means the register
				// may have run them, so the outcome is Unknown instead of Rejected.
				final=pending with{Outcome=readOnly?(reply.ReceiptStatus?Outcome.Accepted:Outcome.Rejected):unknown?Outcome.Unknown:(reply.ReceiptStatus?Outcome.Accepted:Outcome.Rejected),Reply=reply};
			}catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException){
				// Transport, cancellation and parse failures, including a timeout or caller
				// cancellation, give Rejected with CONNECTION_ERROR for read-only commands and
				// Unknown with UNKNOWN_RESULT otherwise.
				final=pending with{Outcome=readOnly?Outcome.Rejected:Outcome.Unknown,Reply=new ApiReply(false,"",readOnly?"CONNECTION_ERROR":"UNKNOWN_RESULT",ex.Message,"")} ;
			}
			// The final record has the same id, so it overwrites the pending file rather than
			// adding a second entry.
			Store.Save(final);Changed?.Invoke();
			return final;
		}finally{Gate.Release();}
	}
	public async Task ReconcileAsync(string id) {
		EnsureManualAllowed();
		await Gate.WaitAsync(); try {
			EnsureManualAllowed();
			// Single throws when no transaction with this id needs review or when more than one
			// matches, so the journal is left unchanged.
			var t=Store.ReadTransactions().Single(t=>t.Id==id&&t.NeedsReview);
			Store.Save(t with{Outcome=Outcome.Reconciled});Changed?.Invoke();
		} finally { Gate.Release(); }
	}
}
