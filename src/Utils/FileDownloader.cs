/*
 * Downloads a URL to a local file through a certificate-validating client from HttpClientFactory,
 * gated on the connectivity service reporting internet access.
 */
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.Utils;

public class FileDownloader : IFileDownloadService
{
    private readonly HttpClientFactory _httpClientFactory;
    private readonly INetworkConnectivityService _connectivityService;

    public FileDownloader(HttpClientFactory httpClientFactory, INetworkConnectivityService connectivityService)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
    }

    /// <summary>
    /// Streams the response into the destination file and reports the percentage done (0-100) when
    /// the server gives a length. Offline, an HTTP error or cancellation throws, and the partial file
    /// is deleted.
    /// </summary>
    public async Task DownloadFileAsync(string requestUri, string destinationFilePath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Thrown before the try, so no file has been created and nothing is cleaned up.
        if (!_connectivityService.IsInternetAvailable)
            throw new HttpRequestException("No internet connection.");

        var client = _httpClientFactory.GetHttpClient(validateCertificate: true);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed by the loop
            // below instead of buffered in memory.
            using var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no length; then only the final 100 is reported.
            long? total = response.Content.Headers.ContentLength;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileMode.Create overwrites an existing file, and FileShare.None keeps others from
            // opening it during the write.
            await using var target = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // Example: 40,960 of 163,840 bytes received reports 25.0.
                if (total > 0)
                    progress?.Report(received * 100.0 / total.Value);
            }
            progress?.Report(100);
        }
        catch
        {
            // The cleanup result is ignored, so an undeletable partial file stays while the
            // original exception is still rethrown.
            await FileCleanupUtils.TryDeleteFileWithRetryAsync(destinationFilePath);
            throw;
        }
    }
}
