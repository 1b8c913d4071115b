using System;
using ZalroRia.UI;

namespace ZalroRia.Support;

/// <summary>
/// Keeps switch diagnostic capture aligned with the actual Support-session preparation state.
/// </summary>
public sealed class SystemReportSessionCoordinator : System.IDisposable
{
	private readonly ISupportSwitchService _switch;
	private readonly SystemReportUiState _state;
	private readonly IUiDispatcher _dispatcher;
	private bool _disposed;

	/// <summary>Create and immediately synchronize switch option state.</summary>
	public SystemReportSessionCoordinator(ISupportSwitchService switchService, SystemReportUiState state, IUiDispatcher dispatcher)
	{
		_switch = switchService ?? throw new System.ArgumentNullException(nameof(switchService));
		_state = state ?? throw new System.ArgumentNullException(nameof(state));
		_dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
		_switch.StateChanged += OnSwitchStateChanged;
		_state.PropertyChanged += OnStatePropertyChanged;
		OnSwitchStateChanged(this, System.EventArgs.Empty);
	}

	private void OnSwitchStateChanged(object sender, System.EventArgs e)
	{
		// During preparation, authentication completion intentionally owns the re-enable. An active
		// preparation can still invalidate switch capture if the Switch prerequisites disappear.
		var invalid = !_switch.IsSupported || !_switch.IsOnline || !_switch.IsAuthenticated;
		// The phase is read at event time, not inside the posted callback, so the decision matches
		// the state that raised the event.
		var authenticating = _state.PreparationPhase == ReportPreparationPhase.Authenticating;
		// Posted to the UI dispatcher because the switch event may arrive on a background thread.
		_dispatcher.Post(() =>
		{
			// The dispose check is needed because a callback may already be queued when Dispose
			// runs.
			if (!_disposed && invalid && !authenticating)
			{
				// Never retain a potentially stale account preference after the Switch state changes.
				_state.IncludeSwitchLogs = false;
			}
		});
	}

	private void OnStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(SystemReportUiState.PreparationPhase))
		{
			// A change of phase re-runs the check, so capture is cleared once authentication ends
			// if switch prerequisites are still missing.
			OnSwitchStateChanged(sender, e);
		}
	}

	/// <summary>Detach both observers without mutating the shared state.</summary>
	public void Dispose()
	{
		// Set first so callbacks already posted become no-ops; IncludeSwitchLogs is left as it is.
		_disposed = true;
		_switch.StateChanged -= OnSwitchStateChanged;
		_state.PropertyChanged -= OnStatePropertyChanged;
	}
}
