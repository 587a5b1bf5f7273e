/*
 * Keeps settings.json and one JSON file per transaction under a Tranzactii folder in the root,
 * with every write going through AtomicWrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MinoVio.Core;
public sealed class ConnectStore {
public string Root { get; }
private string Journal=>Path.Combine(Root,"Tranzactii");
public ConnectStore(string root){Root=Path.GetFullPath(root);Directory.CreateDirectory(Journal);}
/// <summary>
/// A missing file yields empty defaults, while a file that deserializes to null throws.
/// </summary>
public ConnectSettings LoadSettings()=>File.Exists(Path.Combine(Root,"settings.json"))?JsonSerializer.Deserialize<ConnectSettings>(File.ReadAllText(Path.Combine(Root,"settings.json")),ConnectJson.Default.ConnectSettings)??throw new InvalidDataException("Setările nu pot fi citite."):new("","",0,"","",false,"");
public void SaveSettings(ConnectSettings settings)=>AtomicWrite(Path.Combine(Root,"settings.json"),JsonSerializer.Serialize(settings,ConnectJson.Default.ConnectSettings));
/// <summary>
/// The file is named by transaction id, so saving again replaces the earlier record.
/// </summary>
public void Save(Transaction transaction)=>AtomicWrite(Path.Combine(Journal,transaction.Id+".json"),JsonSerializer.Serialize(transaction,ConnectJson.Default.Transaction));
/// <summary>
/// Returns the newest first, and one unreadable file makes the whole read throw.
/// </summary>
public IReadOnlyList<Transaction> ReadTransactions()=>Directory.EnumerateFiles(Journal,"*.json").Select(p=>JsonSerializer.Deserialize<Transaction>(File.ReadAllText(p),ConnectJson.Default.Transaction)??throw new InvalidDataException("Jurnal invalid: "+p)).OrderByDescending(t=>t.Created).ToArray();
/// <summary>
/// Writes to a uniquely named temp file with CreateNew, flushes it to disk, and then replaces the
/// target, so readers see either the old or the new text; finally removes the temp file if the
/// replacement left it.
/// </summary>
public static void AtomicWrite(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=Encoding.UTF8.GetBytes(text);stream.Write(data,0,data.Length);stream.Flush(true);}RuntimeCompatibility.ReplaceFile(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
