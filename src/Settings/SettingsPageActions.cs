/*
 * Backs the settings page's commands. It maps the auto-update switch onto an inverted registry
 * opt-out, forwards telemetry consent to the telemetry service, and runs update checks through one
 * lazily created update view model that ShowUpdate later reuses. Logout state, its event and the
 * logout call go to a logout service that may be null, in which case they report false and
 * subscriptions are dropped. RestartWizard clears the wizard flag, checks that it cleared, then
 * starts a new process and shuts this one down.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using ZalroRia.SwitchUtils;
using ZalroRia.Telemetry;
using ZalroRia.Utils;
using ZalroRia.ViewModels;

namespace ZalroRia.Settings;

public sealed class SettingsPageActions : ISettingsPageActions
{
	private readonly ITelemetryService _telemetry;
	private readonly System.Func<AutoUpdateViewModel> _createUpdateViewModel;
	private readonly ISwitchLogoutService _logout;
	private AutoUpdateViewModel _updateViewModel;

	/// <summary>Create actions that reuse one update-check presenter for the page lifetime.</summary>
	public SettingsPageActions(ITelemetryService telemetry, System.Func<AutoUpdateViewModel> createUpdateViewModel, ISwitchLogoutService logout)
	{
		_telemetry = telemetry;
		_createUpdateViewModel = createUpdateViewModel;
		_logout = logout;
	}

	public bool AlwaysCheckForUpdates
	{
		// The registry holds an opt-out, so the value is negated in both directions: a stored true
		// reads as false here, and setting true writes false.
		get => !RegistryUtils.ReadCurrentUserDwordOrThrow("OptOutAutoUpdate", false);
		set => RegistryUtils.WriteCurrentUserDwordOrThrow("OptOutAutoUpdate", !value);
	}

	public bool IsTelemetryAllowed => _telemetry.IsTelemetryAllowed();

	public Task SetTelemetryAllowedAsync(bool allowed) => _telemetry.SetTelemetryAllowedAsync(allowed);

	public Task<ZalroRia.Utils.UpdateServices.UpdateCheckResult> CheckForUpdatesAsync()
	{
		// The view model is created on the first check and kept, so ShowUpdate presents the same
		// instance's result; ShowUpdate must therefore follow at least one check, or it passes
		// null.
		_updateViewModel ??= _createUpdateViewModel();
		return _updateViewModel.CheckForUpdateResultAsync();
	}

	public void ShowUpdate() => PopupService.ShowAutoUpdatePopup(_updateViewModel);

	public bool CanLogout => _logout?.CanLogout ?? false;

	public event System.EventHandler SwitchStateChanged
	{
		add
		{
			if (_logout != null) _logout.StateChanged += value;
		}
		remove
		{
			if (_logout != null) _logout.StateChanged -= value;
		}
	}

	public bool Logout() => _logout?.Logout() ?? false;

	public void RestartWizard()
	{
		CommonUtils.UpdateWizardFlag(false);
		// The flag is read back after writing so the restart only happens once the reset has
		// really taken; the throw stops before any new process starts.
		if (CommonUtils.IsWizardFlagSet())
		{
			throw new System.InvalidOperationException("Could not reset wizard flag.");
		}

		// The new instance is started before Shutdown, so a failure to start throws while this
		// instance is still running.
		Process.Start(System.Environment.ProcessPath, "--restart");
		Application.Current.Shutdown();
	}
}
