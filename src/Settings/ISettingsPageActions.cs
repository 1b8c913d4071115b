/*
 * Declares the settings page's operations: telemetry permission, update checking and showing,
 * logout with a state-change event, and restarting the wizard.
 */
using ZalroRia.Utils.UpdateServices;
using System;
using System.Threading.Tasks;

namespace ZalroRia.Settings
{
  public interface ISettingsPageActions
  {
    bool IsTelemetryAllowed { get; }

    bool AlwaysCheckForUpdates { get; set; }

    Task SetTelemetryAllowedAsync(bool allowed);

    Task<UpdateCheckResult> CheckForUpdatesAsync();
    void ShowUpdate();

    bool CanLogout { get; }

    event EventHandler SwitchStateChanged;
    bool Logout();

    void RestartWizard();
  }
}
