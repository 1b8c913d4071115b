namespace ZalroRia.Utils
{
    public interface IFileDownloadService
    {
        /// <summary>
        /// Asynchronously downloads a file from the specified URI with progress reporting and cancellation support.
        /// </summary>
        Task DownloadFileAsync(string requestUri, string destinationFilePath, IProgress<double>? progress, CancellationToken cancellationToken);
    }
}
