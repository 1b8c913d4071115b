using ZalroRia.DataModels;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalroRia.Utils;

public interface IApiService
{
    /// <summary>
    /// Retrieves the latest published version information for a specified application and track from the API.
    /// </summary>
    /// <param name="apiUrl">API base URL.</param>
    /// <param name="apiTrack">API track suffix.</param>
    /// <returns>Version info, or null values on transport/status failure.</returns>
    Task<ApiResult<VersionInfo>> GetLatestPublishedVersionInfoAsync(string apiUrl, string apiTrack);
}
