using System;
using System.Threading.Tasks;

namespace ZalroRia.Support
{
    /// <summary>
    /// Support-switch adapter for devices that do not have a PoE switch
    /// </summary>
    public sealed class NoSwitchSupportService : ISupportSwitchService
    {
        public bool IsSupported => false;

        public bool IsOnline => false;

        public bool IsAuthenticated => false;

        // There is never a meaningful switch state change for a standalone device
        public event EventHandler? StateChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Login is never possible without a switch, whatever description is passed.
        /// </summary>
        public Task<bool> AuthenticateAsync(string description)
        {
            return Task.FromResult(false);
        }
    }
}
