using System;
using System.Net.Http;
using Newtonsoft.Json;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.Utils;

/// <summary>
/// Both dependencies are required; null throws at construction instead of on first use.
/// </summary>
public class FileDownloader : IFileDownloadService
{
    private readonly HttpClientFactory _httpClientFactory;
    private readonly INetworkConnectivityService _connectivityService;

    public FileDownloader(HttpClientFactory httpClientFactory, INetworkConnectivityService connectivityService)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
    }
}
