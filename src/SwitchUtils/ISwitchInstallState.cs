/*
 * Exposes an IsInstalling flag with an event raised on its change.
 */
using System;

namespace ZalroRia.SwitchUtils
{
    public interface ISwitchInstallState
    {
        bool IsInstalling { get; }

        event EventHandler IsInstallingChanged;
    }
}
