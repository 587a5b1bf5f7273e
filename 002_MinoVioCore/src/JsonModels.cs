using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Core
{
    /// <summary>
    /// Stages a download reports in order, ending with Completed.
    /// </summary>
    public enum AnafTransferStage { Preparing, Downloading, Extracting, Completed }
    /// <summary>
    /// Progress reporting is optional and defaults to null.
    /// </summary>
    public interface IFiscalAnafApiClient { Task<AnafArchiveReply> DownloadAnafAsync(Uri endpoint, AnafReadSelection selection, int deviceId, string token, CancellationToken cancellationToken, IProgress<AnafTransferProgress> progress = null); }

    /// <summary>
    /// The JSON body of POST .../devices/{id}/anaf. By Z it carries First..Last; by date From..To.
    /// </summary>
    public sealed record AnafReadSelection(string Mode, string From, string To, int First, int Last);

    public sealed record AnafTransferProgress(AnafTransferStage Stage, long Bytes, long? TotalBytes = null);

    /// <summary>
    /// Content, serial and device are set only when the download succeeded.
    /// </summary>
    public sealed record AnafArchiveReply(ApiReply Reply, byte[] Content = null, string DeviceSerial = "", int DeviceId = 0);

    public static class AnafDownload
    {
        /// <summary>
        /// RF only. By Z it sends First..Last; by date the whole days From..To, in the form that
        /// ReportExportName parses.
        /// </summary>
        public static AnafReadSelection Selection(ReportOptions options)
        {
            if (options.Kind != "RF") throw new ArgumentException("Exportul ANAF este disponibil doar pentru RF.");
            if (options.ByZ)
            {
                if (options.First < 1 || options.Last < options.First) throw new ArgumentException("Intervalul de numere Z trebuie să fie pozitiv și crescător.");
                return new AnafReadSelection("Z", null, null, options.First, options.Last);
            }
            if (options.From.Year < 2000 || options.From.Year > 2099 || options.To.Year < 2000 || options.To.Year > 2099 || options.To.Date < options.From.Date)
                throw new ArgumentException("Selectează un interval de date valid, între anii 2000 și 2099.");
            return new AnafReadSelection("Date", Day(options.From), Day(options.To), 1, 1);
            static string Day(DateTime value) => value.Date.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ValidateLocalFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Alege folderul local pentru fișierele ANAF.");
            try { return RuntimeCompatibility.TrimDirectorySeparator(System.IO.Path.GetFullPath(folder.Trim())); }
            catch (Exception ex) when (ex is NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
            {
                throw new ArgumentException("Folderul local pentru fișierele ANAF este invalid: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the archive into its own subfolder, named after it (with _2, _3… when that name is
        /// taken), and extracts the entries beside it. Returns that subfolder.
        /// </summary>
        public static string Save(byte[] zip, string folder, IProgress<AnafTransferProgress> progress, string archiveName)
        {
            using var archive = new ZipArchive(new System.IO.MemoryStream(zip), ZipArchiveMode.Read);
            var name = System.IO.Path.GetFileNameWithoutExtension(archiveName);
            var target = System.IO.Path.Combine(folder, name);
            for (var copy = 2; System.IO.Directory.Exists(target); copy++) target = System.IO.Path.Combine(folder, name + "_" + copy);
            System.IO.Directory.CreateDirectory(target);
            progress?.Report(new AnafTransferProgress(AnafTransferStage.Extracting, zip.Length, zip.Length));
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(target, archiveName), zip);
            archive.ExtractToDirectory(target);
            progress?.Report(new AnafTransferProgress(AnafTransferStage.Completed, zip.Length, zip.Length));
            return target;
        }
    }
}
