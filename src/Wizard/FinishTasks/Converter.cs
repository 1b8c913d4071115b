/*
 * Provides WPF value converters that turn bound values into Visibility. The task-state converter
 * shows an element only when its parameter names the current state. The two bool converters differ
 * only in hiding with Collapsed or Hidden, and both invert when the parameter parses as true. The
 * string converter and the task-state converter are one-way and throw on ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalroRia.Wizard.FinishTasks
{
    public class TaskStateToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The parameter names which indicator this element is: "Progress", "Skipped", "Success" or
        /// "Fail", matched case-sensitively. With "Success", only a Success state gives Visible;
        /// NotStarted and non-TaskState values hide every indicator while keeping their layout
        /// space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Interfaces.TaskState taskState)
            {
                string param = parameter as string;

                switch (taskState)
                {
                    case Interfaces.TaskState.NotStarted:
                        return Visibility.Hidden;
                    case Interfaces.TaskState.Ongoing:
                        return param == "Progress" ? Visibility.Visible : Visibility.Hidden;
                    case Interfaces.TaskState.Skipped:
                        return param == "Skipped" ? Visibility.Visible : Visibility.Hidden;
                    case Interfaces.TaskState.Success:
                        return param == "Success" ? Visibility.Visible : Visibility.Hidden;
                    case Interfaces.TaskState.Fail:
                        return param == "Fail" ? Visibility.Visible : Visibility.Hidden;
                    default:
                        break;
                }
            }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [ValueConversion(typeof(bool), typeof(Visibility))]

    public class BooleanToVisibilityConverterCollapsed : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The direct cast means a null or non-bool value throws. A parameter such as "True" or
            // "true" inverts the result, while any other text leaves it normal.
            bool boolValue = (bool)value;

            // Check for an invert parameter
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool invert) && invert)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }

            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // In normal mode, only Visible maps to true; Collapsed and Hidden both give false.
            Visibility visibility = (Visibility)value;

            // Check for an invert parameter
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool invert) && invert)
            {
                return visibility != Visibility.Visible;  // Invert: When visible, set to false; otherwise, true.
            }

            return visibility == Visibility.Visible; // Normal mode.
        }
    }

    /// <summary>
    /// Behaves like the Collapsed variant, except that false maps to Hidden, so the element keeps
    /// its layout space.
    /// </summary>
    public class BooleanToVisibilityConverterHidden : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolValue = (bool)value;

            // Check for an invert parameter
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool invert) && invert)
            {
                return boolValue ? Visibility.Hidden : Visibility.Visible;
            }

            return boolValue ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;

            // Check for an invert parameter
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool invert) && invert)
            {
                return visibility != Visibility.Visible;  // Invert: When visible, set to false; otherwise, true.
            }

            return visibility == Visibility.Visible; // Normal mode.
        }
    }

    public class ThreeStateVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive, so "visible" or a non-string value falls
            // through to Collapsed.
            switch (value as string)
            {
                case "Visible": return Visibility.Visible;
                case "Hidden": return Visibility.Hidden;
                case "Collapsed": return Visibility.Collapsed;
                default: break;
            }

            return Visibility.Collapsed; // Default when no instance is chosen
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
