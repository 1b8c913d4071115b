/*
 * Supplies the selectable power policies in order: actual consumption, detected class and manual
 * register budget. Each is paired with a translated label or an English fallback. The static
 * initializer builds the list once, so the labels reflect the translation present at that moment,
 * and ToString returns the label.
 */
using System.Collections.Generic;
using ZalroRia.Configuration;
using ZalroRia.PoeMcu.Communication;

namespace ZalroRia.PoeMcu.ViewModels
{
    public sealed record PowerPolicyOption(PoePowerPolicy Policy, string DisplayName)
    {
        public static IReadOnlyList<PowerPolicyOption> All { get; } = BuildOptions();

        private static IReadOnlyList<PowerPolicyOption> BuildOptions()
        {
            var translation = AppInfo.Translation?.SwitchDashBoard;
            return new[]
            {
                new PowerPolicyOption(PoePowerPolicy.ActualConsumption, translation?.Actual ?? "Actual consumption"),
                new PowerPolicyOption(PoePowerPolicy.DetectedClass, translation?.DetectedPoeClass ?? "PoE class"),
                new PowerPolicyOption(PoePowerPolicy.RegisterBudget, translation?.McuRegisterBudget ?? "Manual"),
            };
        }

        public override string ToString() => DisplayName;
    }
}
