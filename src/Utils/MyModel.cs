/*
 * Exposes the detected hardware model's properties as static values, filled once from the
 * machine's OEM string.
 */
using ZalroRia.Controls;

namespace ZalroRia.Utils
{
    public class MyModel
    {
        public static string OemString { get; private set; }
        public static string ModelName { get; private set; }
        public static string WebUrl { get; private set; }
        public static int PiaId { get; private set; }
        public static bool HasSwitch { get; private set; }
        public static bool IsWorkstation { get; private set; }


        /// <summary>
        /// Runs once, before the first read of any property here. If the OEM string maps to no
        /// known model, it shows a "Hardware not supported" box and ends the process with exit code
        /// 0, so no property is ever read unset.
        /// </summary>
        static MyModel()
        {
            OemString = Utils.SystemInfoUtils.ExtractOemString();
            var modelProperties = SystemInfoUtils.IdentifyModelFromOemString(OemString);
            if (modelProperties == null)
            {
                UIManager.MessageBox("Hardware not supported", "Error", System.Windows.MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed, false, false);
                System.Environment.Exit(0);
                return;
            }

            ModelName = modelProperties.ModelName;
            WebUrl = modelProperties.WebUrl;
            PiaId = modelProperties.PiaId;
            HasSwitch = modelProperties.HasManagedSwitch;
            IsWorkstation = modelProperties.IsWorkstation;
        }
    }
}
