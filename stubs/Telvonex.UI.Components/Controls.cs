// Stand-in for the controls of the maker's UI library (Telvonex.UI.Components.Controls):
// plain WPF controls with the members the app's XAML and code use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Telvonex.UI.Telemetry;

namespace Telvonex.UI.Components.Controls
{
    /// <summary>A content container that draws its background, border and padding.</summary>
    public class Card : ContentControl
    {
        static Card()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            BackgroundProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
            TemplateProperty.OverrideMetadata(typeof(Card),
                new FrameworkPropertyMetadata(new ControlTemplate(typeof(Card)) { VisualTree = border }));
        }
    }

    /// <summary>An icon drawn by its control template.</summary>
    public class Icon : Control
    {
    }

    /// <summary>A button whose face is the icon template it is given.</summary>
    public class IconButton : Button
    {
        public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(
            nameof(IconTemplate), typeof(ControlTemplate), typeof(IconButton),
            new PropertyMetadata(null, (d, e) => ((IconButton)d).Content = new Icon { Template = (ControlTemplate?)e.NewValue }));

        public ControlTemplate? IconTemplate
        {
            get => (ControlTemplate?)GetValue(IconTemplateProperty);
            set => SetValue(IconTemplateProperty, value);
        }

        protected override void OnClick()
        {
            Interaction.RaiseClick(this);
            base.OnClick();
        }
    }

    /// <summary>A busy indicator: an indeterminate progress bar.</summary>
    public class ProgressIndicator : ProgressBar
    {
        public ProgressIndicator() => IsIndeterminate = true;
    }

    /// <summary>An on/off switch.</summary>
    public class ToggleSwitch : ToggleButton
    {
        protected override void OnClick()
        {
            Interaction.RaiseClick(this);
            base.OnClick();
        }
    }

    /// <summary>Reports a click on a control to the UI interaction telemetry, before the click's handlers run.</summary>
    internal static class Interaction
    {
        public static void RaiseClick(FrameworkElement control) =>
            UserInteractionTelemetry.Raise(control, new UserInteractionEventArgs
            {
                TelemetryName = control.Name,
                TelemetrySource = Window.GetWindow(control)?.GetType().Name ?? "",
                TelemetryType = control.GetType().Name,
                ActionType = "Click"
            });
    }
}
