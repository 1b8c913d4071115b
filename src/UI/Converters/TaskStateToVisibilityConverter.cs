/*
 * WPF value converters for XAML bindings: one-way for task state and two-way for bools.
 * TaskStateToVisibilityConverter lets several indicators bind to one task state, each naming its
 * state through ConverterParameter. The two boolean converters differ only in the hidden state
 * they use: Collapsed, which frees layout space, or Hidden, which keeps it.
 */
using ZalroRia.Wizard.Interfaces;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalroRia.UI.Converters;

public class TaskStateToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Shows only the indicator whose parameter matches the state: Ongoing shows Progress, Skipped
    /// shows Skipped, Success shows Success and Fail shows Fail. NotStarted, a null or
    /// non-TaskState value, and any unmatched parameter all give Hidden, so the element keeps its
    /// space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is TaskState taskState)
        {
            string? parameterValue = parameter as string;

            switch (taskState)
            {
                case TaskState.NotStarted:
                    return Visibility.Hidden;
                case TaskState.Ongoing:
                    return parameterValue == "Progress" ? Visibility.Visible : Visibility.Hidden;
                case TaskState.Skipped:
                    return parameterValue == "Skipped" ? Visibility.Visible : Visibility.Hidden;
                case TaskState.Success:
                    return parameterValue == "Success" ? Visibility.Visible : Visibility.Hidden;
                case TaskState.Fail:
                    return parameterValue == "Fail" ? Visibility.Visible : Visibility.Hidden;
            }
        }
        return Visibility.Hidden; // Fallback for unknown values
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

[ValueConversion(typeof(bool), typeof(Visibility))]
public class BooleanToVisibilityConverterCollapsed : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // value must be a bool; null or any other type throws on this cast.
        var input = (bool)value;

        // Check if logic inversion is requested (parameter is "True")
        if (parameter != null && bool.TryParse(parameter.ToString(), out bool invertLogic) && invertLogic)
        {
            return input ? Visibility.Collapsed : Visibility.Visible;
        }

        return input ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Collapsed and Hidden both map back to false normally and to true when inverted.
        var inputVisibleState = (Visibility)value;

        // Check if logic inversion is requested (parameter is "True")
        if (parameter != null && bool.TryParse(parameter.ToString(), out bool invertLogic) && invertLogic)
        {
            return inputVisibleState != Visibility.Visible; // Invert logic for ConvertBack
        }

        return inputVisibleState == Visibility.Visible;
    }
}

public class BooleanToVisibilityConverterHidden : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Same contract as the Collapsed variant: a non-bool value throws, and a parameter that
        // parses as true inverts the result.
        var input = (bool)value;

        // Check if logic inversion is requested (parameter is "True")
        if (parameter != null && bool.TryParse(parameter.ToString(), out bool invertLogic) && invertLogic)
        {
            return input ? Visibility.Hidden : Visibility.Visible;
        }

        return input ? Visibility.Visible : Visibility.Hidden;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var inputVisibleState = (Visibility)value;

        // Check if logic inversion is requested (parameter is "True")
        if (parameter != null && bool.TryParse(parameter.ToString(), out bool invertLogic) && invertLogic)
        {
            return inputVisibleState != Visibility.Visible; // Invert logic for ConvertBack
        }

        return inputVisibleState == Visibility.Visible;
    }
}
