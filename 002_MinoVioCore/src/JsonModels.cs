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
}
