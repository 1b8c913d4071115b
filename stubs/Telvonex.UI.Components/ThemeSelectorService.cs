// Stand-in for the theme selector of the maker's UI library (Telvonex.UI.Components):
// holds the Light and Dark themes and swaps the selected one's resources into the application.
using System.Windows;

namespace Telvonex.UI.Components
{
    /// <summary>A named theme and the resource dictionary that holds its brushes and icons.</summary>
    public class Theme
    {
        public Theme(string name, Uri source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; }

        public Uri Source { get; }
    }

    public interface IThemeSelectorService
    {
        IReadOnlyList<Theme> Themes { get; }

        Theme SelectedTheme { get; set; }

        /// <summary>Loads the themes; a null path keeps the library's own Light and Dark themes.</summary>
        void Initialize(string? themePath);
    }

    public class ThemeSelectorService : IThemeSelectorService
    {
        private readonly List<Theme> _themes = new();
        private Theme? _selectedTheme;
        private ResourceDictionary? _appliedDictionary;

        public IReadOnlyList<Theme> Themes => _themes;

        public Theme SelectedTheme
        {
            get => _selectedTheme ?? _themes[0];
            set
            {
                _selectedTheme = value;
                var resources = Application.Current?.Resources;
                if (resources == null || value == null)
                    return;
                if (_appliedDictionary != null)
                    resources.MergedDictionaries.Remove(_appliedDictionary);
                _appliedDictionary = new ResourceDictionary { Source = value.Source };
                resources.MergedDictionaries.Add(_appliedDictionary);
            }
        }

        public void Initialize(string? themePath)
        {
            _themes.Clear();
            foreach (var name in new[] { "Light", "Dark" })
            {
                var source = themePath == null
                    ? new Uri($"pack://application:,,,/Telvonex.UI.Components;component/Themes/{name}.xaml", UriKind.Absolute)
                    : new Uri($"{themePath.TrimEnd('/')}/{name}.xaml", UriKind.Absolute);
                _themes.Add(new Theme(name, source));
            }
            _selectedTheme = _themes[0];
        }
    }
}
