/*
 * Holds request targets as string constants. Most are relative paths under /api, a few ending in
 * ?format=json, two are format strings under /info-ext, and one is a bare host value rather than a
 * path.
 */
namespace ZalroRia.SwitchUtils.ApiCommands
{
  /// <summary>
  /// Constants holding the API URLs
  /// </summary>
  public static class ApiEndpoints
  {

    public const string GetPublishedFirmwareVersion = "gateway.api.vendor.example";

    public const string GetSerialNumber = @"/api/toolkit/informationgeneralstatic/?format=json";

    // Command for rebooting the Switch
    public const string Reboot = @"/api/toolkit/actions/reboot/";

    // Get device uptime
    public const string GetUptime = @"/api/toolkit/informationgeneraldynamic/?format=json";

    public const string GetFirmwareVersion = @"/api/toolkit/informationabout/?format=json";

    public const string Authenticate = @"/api/authentication/user/login/";

    public const string GetSystemLogs = @"/api/telvonex_center/system_report/?type=txt";

    /// <summary>
    /// Fill with string.Format and one argument, the piaId value; page=0 and size=1 with descending
    /// version order ask for only the highest published version.
    /// </summary>
    public const string GetPublishedSwitchVersion = "/info-ext/pubapi/v2/firmwares?page=0&size=1&sortDirection=DESC&sortField=version&piaId={0}&published=true";

    /// <summary>
    /// Takes two arguments: {0} goes into the path and {1} is the piaId; fileType=BIN is fixed.
    /// </summary>
    public const string GetPublishedFirmwareDownloadLink = "/info-ext/pubapi/v2/downloads/link/{0}?fileType=BIN&piaId={1}";

    /// <summary>
    /// GetPortInfo below with a fixed numeric segment appended.
    /// </summary>
    public const string GetBitrate = @"/api/telvonex_center/poe_switch_ports/27/";

    public const string Logout = @"/api/authentication/user/logout/";

    public const string GetPowerRequested = @"/api/power_supplier/poes/";

    public const string GetNetworkOverview = @"/api/telvonex_center/network_settings/";

    public const string GetDhcpOverview = @"/api/dhcp_server/dhcpadapterconfigs/";

    public const string GetDhcpLeases = @"/api/dhcp_server/clients/";

    public const string GetPowerPolicy = @"/api/power_supplier/policy/";

    public const string GetPowerBudget = @"/api/power_supplier/powerbudget/";

    public const string GetPortInfo = @"/api/telvonex_center/poe_switch_ports/";

    public const string SetPortsState = @"/api/power_supplier/poes/all/";


  }
}
