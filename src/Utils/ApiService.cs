/*
 * Queries an update endpoint over a shared static HttpClient and wraps the outcome in an ApiResult
 * that holds a value, a failure, or both. GetLatestPublishedVersionInfoAsync reads or creates a
 * per-user agent id in the registry, sends it as a header, and on success deserializes the JSON
 * and picks one named track from its target map. Transport errors and non-success statuses become
 * failures with an error class and a clipped body. Parse problems and missing tracks become a
 * successful result holding null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using Newtonsoft.Json;

namespace ZalroRia.Utils;

/// <summary>
/// Fail can also carry a value, as IsApiAvailable does with false, so callers should test Failure
/// rather than Value.
/// </summary>
public sealed class ApiResult<T>
{
    public T? Value { get; private init; }
    public ApiFailureInfo? Failure { get; private init; }

    public static ApiResult<T> Ok(T value) => new() { Value = value };
    public static ApiResult<T> Fail(ApiFailureInfo failure, T? value = default) => new() { Value = value, Failure = failure };
}

/// <summary>
/// Provides methods to interact with APIs.
/// </summary>
public class ApiService : IApiService
{
    /// <summary>
    /// Caps the body kept in a failure; the quota check reads the full body before this clipping.
    /// </summary>
    const int MaxBodyLength = 200;

    /// <summary>
    /// Shared by every instance and by the static IsApiAvailable; hitting the 3-second timeout
    /// throws TaskCanceledException, which CreateFailure maps to Timeout.
    /// </summary>
    private static HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

    // For unit tests only: swap in a handler-backed client, return the previous one.
    internal static HttpClient ReplaceHttpClient(HttpClient client)
    {
        var previous = _httpClient;
        _httpClient = client;
        return previous;
    }

    private readonly Translations translation = AppInfo.Translation;

    public async Task<ApiResult<VersionInfo?>> GetLatestPublishedVersionInfoAsync(string apiUrl, string apiTrack)
    {
        var agentId = GetOrCreateAgentId();
        var response = await GetWebResponseAsync(apiUrl, agentId);
        if (response.Failure is not null)
            return ApiResult<VersionInfo?>.Fail(response.Failure);

        // Only transport and status failures come back as Fail; a body that does not parse or
        // lacks the track yields Ok with null.
        return ApiResult<VersionInfo?>.Ok(ParseApiResponse(response.Value!, apiTrack) ?? null);
    }

    private static string? GetOrCreateAgentId()
    {
        try
        {
            // Check Registry for existing Agent ID
            string? agentId = RegistryUtils.GetCurrentUserString("NotaryAgentId");

            // An id is created only when none is stored or it is blank; any registry error on read
            // or write makes the method return null.
            if (string.IsNullOrWhiteSpace(agentId))
            {
                // Generate new GUID and save
                agentId = "NvrAgent_" + CommonUtils.GenerateRandomString(6);
                RegistryUtils.SetCurrentUserString("NotaryAgentId", agentId);
            }

            return agentId;
        }
        catch (Exception)
        {
            // In case of registry errors, return null or a temp ID
            return null;
        }
    }

    private static async Task<ApiResult<string>> GetWebResponseAsync(string url, string? agentId)
    {
        try
        {
            // If using a shared static HttpClient
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            // Add custom headers here
            request.Headers.Add("x-telvonex-updateservice-agentId", agentId);

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
                return ApiResult<string>.Ok(await response.Content.ReadAsStringAsync());

            return ApiResult<string>.Fail(await CreateFailureAsync(url, response));
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail(CreateFailure(url, ex));
        }
    }

    // Maps an unsuccessful response to a structured failure (errorType + truncated body)
    // and leaves a Warn breadcrumb for field diagnosis (#513).
    private static async Task<ApiFailureInfo> CreateFailureAsync(string url, HttpResponseMessage response)
    {
        string? body = null;
        try
        {
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception)
        {
            // Body is best-effort; the status code is the primary signal.
        }

        int statusCode = (int)response.StatusCode;
        // Example: 503 gives ServerError; 429 whose body contains "Quota" in any case gives
        // QuotaExceeded; 429 without that word, 404, or a non-success status below 400 gives
        // ClientError.
        var statusClass = statusCode switch
        {
            >= 500 => "ServerError",
            // ACS runs with rate-limiting off, so 403/429 almost always mean quota/access denial.
            >= 400 when (statusCode is 403 or 429) && (body?.Contains("quota", StringComparison.OrdinalIgnoreCase) == true) => "QuotaExceeded",
            _ => "ClientError",
        };

        // A 350-character body keeps its first 200 characters; a body that could not be read stays
        // null.
        if (body is not null && body.Length > MaxBodyLength)
            body = body[..MaxBodyLength];

        Log.Warn($"Notary API call failed: HTTP {statusCode} ({statusClass}).");

        return new ApiFailureInfo
        {
            Url = url,
            StatusCode = statusCode,
            ErrorType = statusClass,
            Body = body,
        };
    }

    private static ApiFailureInfo CreateFailure(string url, Exception ex)
    {
        string errorType = ex switch
        {
            TaskCanceledException => "Timeout",
            HttpRequestException => "Network",
            _ => "Unexpected",
        };

        // The exception message holds hostnames/proxy config; only the class is logged.
        Log.Error($"Notary API call failed: {errorType}.");

        // StatusCode stays at its default because no response exists; the exception message goes
        // to the caller but not to the log.
        return new ApiFailureInfo
        {
            Url = url,
            ErrorType = errorType,
            Body = ex.Message,
        };
    }

    /// <summary>
    /// Every exception from parsing becomes null, so malformed JSON or a bad version string never
    /// reaches the caller as a failure.
    /// </summary>
    private VersionInfo? ParseApiResponse(string jsonData, string apiTarget)
    {
        try
        {
            return ParseReleaseApiResponse(jsonData, apiTarget);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private VersionInfo? ParseReleaseApiResponse(string jsonData, string apiTarget)
    {
        var response = JsonConvert.DeserializeObject<AcsReleaseApiResponse?>(jsonData);

        // A missing body, signed section, target map or apiTarget key gives null.
        if (response?.Signed?.Targets != null &&
            response.Signed.Targets.TryGetValue(apiTarget, out var track))
        {
            // new Version throws when the custom version is missing or not a dotted number, which
            // ParseApiResponse turns into null; a missing length becomes 0.
            return new VersionInfo
            {
                VersionNumber = new Version(track?.Custom?.Version!),
                DownloadUrl = track?.Custom?.DownloadUrl,
                FileName = track?.Custom?.FileName,
                Length = track?.Custom?.Length ?? default,
                Sha512 = track?.Custom?.Sha512,
            };
        }

        return null;
    }

    public static async Task<ApiResult<bool>> IsApiAvailable(string apiUrl)
    {
        try
        {
            // Sends no agent header; a non-success status is classified like the version request
            // and returned as Fail with value false.
            var response = await _httpClient.GetAsync(apiUrl);
            if (response.IsSuccessStatusCode)
                return ApiResult<bool>.Ok(true);

            return ApiResult<bool>.Fail(await CreateFailureAsync(apiUrl, response), false);
        }
        catch (Exception ex)
        {
            return ApiResult<bool>.Fail(CreateFailure(apiUrl, ex), false);
        }
    }
}
