/*
 * Keeps the current power allocation policy and maps it to a translated display name.
 */
using System.Collections.Generic;
using ZalroRia.Configuration;
using ZalroRia.DataModels;

namespace ZalroRia.SwitchUtils
{
    public class PowerPolicyProvider
    {
        private static readonly Translations translation = AppInfo.Translation;

        /// <summary>
        /// Built once when the type initialises, from the translation loaded at that time. The keys
        /// are lower case and are matched case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string> PolicyDisplayDictionary = new()
        {
            { "actual", translation.SwitchDashBoard.NotApplicable },
            { "class", translation.SwitchDashBoard.PoeClass },
            { "manual", translation.SwitchDashBoard.Manual },
            { "lldp", translation.SwitchDashBoard.Lldp }
        };

        private string _policy;

        public string Policy => _policy;
        /// <summary>
        /// Lower-casing lets a value such as "LLDP" match the "lldp" key. A null policy stays null
        /// and displays as NotAvailable.
        /// </summary>
        public void SetPolicy(string policy) => _policy = policy?.ToLowerInvariant();

        public string GetDisplayName() =>
            _policy != null && PolicyDisplayDictionary.TryGetValue(_policy, out var displayName)
                ? displayName
                : translation.SwitchDashBoard.NotAvailable;

        public bool IsActualPolicy => _policy == "actual";
    }
}
