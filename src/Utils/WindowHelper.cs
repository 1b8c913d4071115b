/*
 * Lays out a welcome header on one or two text rows, putting the model name first for Japanese
 * ("ja") and last otherwise.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Utils
{
    public static class WindowHelper
    {
        public static void AdjustWelcomeHeader(TextBlock welcomeLabelRow1, TextBlock welcomeLabelRow2,
            TextBlock TelvonexDotWelcome1, TextBlock TelvonexDotWelcome2,
            string modelName, string welcomeHeader, string language)
        {
            string fullHeader = language == "ja" ? (modelName + welcomeHeader) : (welcomeHeader + modelName);

            //Device name + version can't fit on one row
            if (fullHeader.Length >= 39)
            {
                // At 39 or more characters the header splits, e.g. a 20-character header plus a
                // 19-character model name gives 39; the dot element then moves from row one to row
                // two.
                welcomeLabelRow1.Text = language == "ja" ? modelName : welcomeHeader;
                welcomeLabelRow2.Text = language == "ja" ? welcomeHeader : modelName;
                welcomeLabelRow2.Visibility = Visibility.Visible;
                TelvonexDotWelcome1.Visibility = Visibility.Hidden; //"Hide" instead of "Collapse" to avoid layout changes
                TelvonexDotWelcome2.Visibility = Visibility.Visible;
                return;
            }

            // Short headers set only row one; row two's visibility and both dot elements are left
            // as they were.
            welcomeLabelRow1.Text = fullHeader;
        }
    }
}
