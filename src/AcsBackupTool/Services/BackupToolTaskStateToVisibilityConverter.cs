/*
 * A WPF binding converter that turns a BackupStatus into the Visibility of one status indicator,
 * chosen by the converter parameter: "Progress", "Success", "Warning" or "Fail". Each status makes
 * at most one of those indicators visible, and NotStarted hides them all. It is one-way only,
 * since ConvertBack throws.
 */
using ZalroRia.AcsBackupTool.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalroRia.AcsBackupTool.Services
{
    public class BackupToolTaskStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is BackupStatus status)
            {
                // A parameter that is not a string becomes null here and matches no indicator, so
                // every status collapses.
                string visibilityParameter = parameter as string;
                switch (status)
                {
                    case BackupStatus.NotStarted:
                        return Visibility.Collapsed;
                    case BackupStatus.Waiting:
                        return visibilityParameter == "Progress" ? Visibility.Visible : Visibility.Collapsed;
                    case BackupStatus.CompletedSuccess:
                        return visibilityParameter == "Success" ? Visibility.Visible : Visibility.Collapsed;
                    case BackupStatus.CompletedPartialSuccess:
                        return visibilityParameter == "Warning" ? Visibility.Visible : Visibility.Collapsed;
                    // The four failure statuses share the single "Fail" indicator.
                    case BackupStatus.NotFound:
                    case BackupStatus.Cancelled:
                    case BackupStatus.Failed:
                    case BackupStatus.InternalError:
                        return visibilityParameter == "Fail" ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // Reached for values that are not a BackupStatus and for statuses with no case above,
            // such as Completed.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
