/*
 * Reads the device image's project name and version from an HKLM registry key and decides whether
 * the setup wizard is supported on this image. When the project is not in the supported set,
 * BlockWizardIfImageNotSupported sets the wizard flag through CommonUtils so the wizard counts as
 * done.
 */
using System;
using System.Collections.Generic;

namespace ZalroRia.Utils
{
    public static class WindowsImageUtils
    {
        // Registry key & value names on Telvonex S-Series devices
        private const string RegistryKeyPath = @"SOFTWARE\NorroVo\TELVONEX S-Series";
        private const string RegistryKeyName = "Name";
        private const string RegistryKeyVersion = "Version";
        /// <summary>
        /// Matching is case-sensitive, since the HashSet uses the default string comparer.
        /// </summary>
        private static readonly HashSet<string> SupportedImageProjects = new HashSet<string>
        {
            "Paracore","Paraquant"
        };

        public static void BlockWizardIfImageNotSupported()
        {
            try
            {
                // If the feature is not supported on this image, mark the wizard as done and block it
                if (!IsWizardSupported() && !CommonUtils.IsWizardFlagSet())
                {
                    // Written only when the flag is not already set, so later startups make no
                    // redundant write; any error is ignored.
                    CommonUtils.UpdateWizardFlag(true);
                }
            }
            catch (Exception)
            {

            }
        }

        public static bool IsWizardSupported()
        {
            try
            {
                string imageProject = GetImageProject();
                if (string.IsNullOrEmpty(imageProject))
                {
                    // A missing key or value counts as unsupported.
                    return false;
                }
                return SupportedImageProjects.Contains(imageProject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetImageProject()
        {
            try
            {
                // Any registry error becomes an empty string, which IsWizardSupported treats as
                // unsupported.
                return RegistryUtils.GetLocalMachineString(RegistryKeyName, null, RegistryKeyPath);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string GetImageVersion()
        {
            try
            {
                return RegistryUtils.GetLocalMachineString(RegistryKeyVersion, null, RegistryKeyPath);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
