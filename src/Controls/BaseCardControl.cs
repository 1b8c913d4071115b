/*
 * Declares a WPF user control that holds a card's title, metadata text, title visibility, icon
 * template and enabled flag as dependency properties, so XAML and derived controls can bind, style
 * and be notified of changes. Each CLR property only reads or writes its registered dependency
 * property, and UpdateData is a shortcut that replaces the metadata text.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalroRia.Controls
{
    public class BaseCardControl : UserControl
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so bound text shows nothing until it is
        /// set.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(BaseCardControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty MetadataTextProperty =
            DependencyProperty.Register("MetadataText", typeof(string), typeof(BaseCardControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty TitleTextVisibilityProperty =
        DependencyProperty.Register("TitleTextVisibility", typeof(Visibility), typeof(SmallCardControl), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Defaults to null, meaning no icon template is supplied.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(DataTemplate), typeof(BaseCardControl), new PropertyMetadata(null));

        /// <summary>
        /// Cards start enabled unless this is set to false.
        /// </summary>
        public static readonly DependencyProperty IsCardEnabledProperty =
    DependencyProperty.Register("IsCardEnabled", typeof(bool), typeof(BaseCardControl), new PropertyMetadata(true));


        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public string MetadataText
        {
            get { return (string)GetValue(MetadataTextProperty); }
            set { SetValue(MetadataTextProperty, value); }
        }

        public Visibility TitleTextVisibility
        {
            get { return (Visibility)GetValue(TitleTextVisibilityProperty); }
            set { SetValue(TitleTextVisibilityProperty, value); }
        }

        /// <summary>
        /// Assigns through the MetadataText property, so bindings see the change just as with a
        /// direct set.
        /// </summary>
        public void UpdateData(string data)
        {
            MetadataText = data;
        }

        public DataTemplate Icon
        {
            get { return (DataTemplate)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        public bool IsCardEnabled
        {
            get { return (bool)GetValue(IsCardEnabledProperty); }
            set { SetValue(IsCardEnabledProperty, value); }
        }
    }
}
