using Telvonex.Telemetry;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalroRia.Utils;

public interface IAcsQueryService
{
    bool IsAcsInstalled();

    Version GetInstalledVersion();

    bool IsFullInstall();

    /// <summary>
    /// The result is wrapped in ApiResult so that an unreachable endpoint can be told apart from a
    /// false answer.
    /// </summary>
    Task<ApiResult<bool>> IsApiAvailable(string url);

    bool IsProPathSelected();

    // Indicates whether the ACS landing page for the selected track has been shown to the user at least once. 
    bool IsProLandingPageShown();
}
