/*
 * Declares a credential store keyed by a target string, and a logout service with CanLogout,
 * StateChanged and a boolean Logout.
 */
using System;

namespace ZalroRia.SwitchUtils
{
    public interface ICredentialStore
    {
        bool Exists(string target);

        bool Save(string target, string userName, string secret);

        string Load(string target);

        bool Remove(string target);
    }

    public interface ISwitchLogoutService
    {
        bool CanLogout { get; }

        event EventHandler StateChanged;

        bool Logout();
    }
}
