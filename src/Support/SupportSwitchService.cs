using System;
using System.Threading.Tasks;
using ZalroRia.SwitchUtils;
using ZalroRia.UI;

namespace ZalroRia.Support
{
    /// <summary>
    /// Support-switch adapter backed by the shared login window
    /// 
    /// The view model stays platform-independent; login ownership stays in user interface code
    /// </summary>
    public sealed class SupportSwitchService : ISupportSwitchService, IDisposable
    {
        private readonly SwitchMonitor _monitor;
        private readonly TokenManager _tokens;
        private readonly IUiDispatcher _dispatcher;
        private readonly ISwitchLoginPresenter _login;

        /// <summary>
        /// Creates a switch service that observes monitor events and delegates login presentation
        /// </summary>
        public SupportSwitchService(
            SwitchMonitor monitor,
            TokenManager tokens,
            ISwitchLoginPresenter login,
            IUiDispatcher dispatcher)
        {
            _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
            _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
            _login = login ?? throw new ArgumentNullException(nameof(login));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            // Both monitor events go to one handler, because either can change IsOnline or
            // IsAuthenticated.
            _monitor.SwitchStateChanged += OnStateChanged;
            _monitor.AuthenticationStateChanged += OnStateChanged;
        }

        /// <summary>
        /// True because this service models a real PoE switch
        /// </summary>
        public bool IsSupported => true;

        /// <summary>
        /// Whether the monitor currently sees the switch
        /// </summary>
        public bool IsOnline => _monitor.IsOnline;

        /// <summary>
        /// True only when the monitor is authenticated and a transient session token is still available
        /// </summary>
        public bool IsAuthenticated => _monitor.IsAuthenticated && _tokens.HasTransientToken();

        /// <summary>
        /// Raised on the dispatcher thread whenever switch monitor events indicate the derived state changed
        /// </summary>
        public event EventHandler? StateChanged;

        /// <summary>
        /// Attempts authentication only when the switch is online and not yet authenticated
        /// </summary>
        public async Task<bool> AuthenticateAsync(string description)
        {
            // The order matters: an offline switch returns false before an existing session
            // returns true.
            if (!IsOnline)
            {
                return false;
            }
            if (IsAuthenticated)
            {
                return true;
            }

            // The login result alone is not trusted; state is checked again after the presenter
            // returns.
            var authenticated = await _login.AuthenticateAsync(description);

            // The switch may have gone offline or lost its session while the login was open
            return authenticated && IsOnline && IsAuthenticated;
        }

        /// <summary>
        /// Dismisses a pending login when monitor evidence shows the switch has gone offline
        /// </summary>
        private void OnStateChanged(object? sender, EventArgs e)
        {
            // Monitor events may arrive on another thread, so both the dismissal and the event are
            // posted to the dispatcher.
            _dispatcher.Post(() =>
            {
                if (!IsOnline)
                {
                    _login.Dismiss();
                }
                // StateChanged is raised for every monitor event, even when the derived values did
                // not change.
                StateChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Dispose()
        {
            // Unsubscribing stops the singleton monitor from keeping this instance alive and
            // calling into it.
            _monitor.SwitchStateChanged -= OnStateChanged;
            _monitor.AuthenticationStateChanged -= OnStateChanged;
            // The dismissal is posted to the dispatcher, so it runs after Dispose has returned.
            _dispatcher.Post(_login.Dismiss);
        }
    }
}
