using System;
using System.Threading.Tasks;

namespace ZalroRia.Utils
{
    /// <summary>
    /// Default implementation of <see cref="IAcsQueryService"/> that
    /// forwards to <see cref="AcsUtils"/>, <see cref="ApiService"/>,
    /// and <see cref="RegistryUtils"/>.
    /// </summary>
    public class AcsQueryService : IAcsQueryService
    {
        /// <summary>
        /// Both flags are read from the current user's registry hive, and false is passed as the
        /// default when the value is absent.
        /// </summary>
        private const string ProPathSelectedKey = "ProPathSelected";
        private const string ProLandingPageShownKey = "ProLandingPageShown";

        /// <inheritdoc />
        public bool IsAcsInstalled() => AcsUtils.IsAcsInstalled();

        /// <inheritdoc />
        public Version? GetInstalledVersion() => AcsUtils.GetInstalledVersion();

        /// <inheritdoc />
        public bool IsFullInstall() => AcsUtils.IsFullInstall();

        /// <inheritdoc />
        public Task<ApiResult<bool>> IsApiAvailable(string url) => ApiService.IsApiAvailable(url);

        /// <inheritdoc />
        public bool IsProPathSelected() => RegistryUtils.GetCurrentUserDword(ProPathSelectedKey, false);

        /// <inheritdoc />
        public bool IsProLandingPageShown() => RegistryUtils.GetCurrentUserDword(ProLandingPageShownKey, false);
    }
}
