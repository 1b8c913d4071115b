using System.Windows;
using System.Windows.Controls;

namespace Telvonex.UI.Components.TestAppCore.Resources.Control
{
    /// <summary>
    /// A custom content control with built-in light and dark theme support.
    /// </summary>
    public class CustomContentControl : ContentControl
    {
        /// <summary>
        /// Constructs a static instance of <see cref="CustomContentControl"/>.
        /// </summary>
        static CustomContentControl()
        {
            // Attach the default style key for the control type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomContentControl), new FrameworkPropertyMetadata(typeof(CustomContentControl)));
        }
    }
}
