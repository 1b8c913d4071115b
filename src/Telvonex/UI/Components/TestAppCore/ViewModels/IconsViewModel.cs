/*
 * Builds the data for an icon gallery: construction lists every predefined WPF brush for both
 * background and foreground choices, then loads a XAML resource dictionary and keeps its
 * ControlTemplate entries as icons sorted by key. Setting IconSize also rewrites Title, while the
 * other properties just store a value and raise PropertyChanged for bindings. If reading the
 * dictionary throws IOException, Icons stays empty and FailedToLoadIconsMessage names the path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvonex.UI.Components.TestAppCore.ViewModels
{
    internal class IconsViewModel : IWorkspaceViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Pack URI of a component resource in the Telvonex.UI.Components assembly, also quoted in
        /// the failure message.
        /// </summary>
        private const string IconsPath = "pack://application:,,,/Telvonex.UI.Components;component/Icons.xaml";
        private bool showIconBorder;
        private double iconSize;
        private string title;
        private bool overrideThemeBrushes;

        public ObservableCollection<IconDataViewModel> Icons { get; } = new ObservableCollection<IconDataViewModel>();

        public ObservableCollection<BrushViewModel> BackgroundBrushes { get; } = new ObservableCollection<BrushViewModel>();

        public ObservableCollection<BrushViewModel> ForegroundBrushes { get; } = new ObservableCollection<BrushViewModel>();

        public string Name { get; } = "Icons";

        public IconsViewModel()
        {
            // Goes through the property so Title is computed; Name is already set by its
            // initializer, giving "Icons 32x32".
            IconSize = 32;

            // Populate the brushes.
            LoadBrushes();
            // Populate the icons.
            try
            {
                // Assigning Source loads and parses the XAML at this point, so a resource that
                // cannot be read fails here.
                var resourceDictionary = new ResourceDictionary { Source = new Uri(IconsPath) };

                var templates = new List<IconDataViewModel>();

                foreach (DictionaryEntry dictionaryEntry in resourceDictionary)
                {
                    // Entries whose value is not a ControlTemplate are skipped.
                    if (dictionaryEntry.Value is ControlTemplate controlTemplate)
                    {
                        templates.Add(new IconDataViewModel(controlTemplate, dictionaryEntry.Key.ToString()));
                    }
                }

                // Sorting by key text makes the gallery order independent of dictionary
                // enumeration order.
                var icons = templates.OrderBy(x => x.Key);

                foreach (var icon in icons)
                {
                    Icons.Add(icon);
                }
            }
            catch (IOException ioException)
            {
                // Only IOException is caught; other failures escape the constructor, and after a
                // successful load this message stays null.
                FailedToLoadIconsMessage = "Failed to load icons. Make sure the resource path is correct: " + IconsPath;
                Console.WriteLine(ioException);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public double IconSize
        {
            get => iconSize;
            set
            {
                iconSize = value;

                OnPropertyChanged(nameof(IconSize));
                // Rebuilt on every set, even with an unchanged value; 48 yields "Icons 48x48".
                Title = string.Format("{0} {1}x{2}", Name, IconSize, IconSize);
            }
        }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool OverrideThemeBrushes
        {
            get => overrideThemeBrushes;
            set
            {
                overrideThemeBrushes = value;
                OnPropertyChanged(nameof(OverrideThemeBrushes));
            }
        }

        public bool ShowIconBorder
        {
            get => showIconBorder;
            set
            {
                showIconBorder = value;
                OnPropertyChanged(nameof(ShowIconBorder));
            }
        }

        public string FailedToLoadIconsMessage { get; }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        private void LoadBrushes()
        {
            // Reads each public static property of Brushes with a null target and uses the
            // property name as the label.
            foreach (var (key, value) in typeof(Brushes).GetProperties().Select(p => (p.Name, (Brush)p.GetValue(null))))
            {
                BackgroundBrushes.Add(new BrushViewModel(key, value));
                // Each list gets its own wrapper around the same brush instance.
                ForegroundBrushes.Add(new BrushViewModel(key, value));
            }
        }

        /// <summary>
        /// Pairs a loaded template with the resource key it was stored under, which is also the
        /// sort key.
        /// </summary>
        internal class IconDataViewModel
        {
            public IconDataViewModel(ControlTemplate controlTemplate, string key)
            {
                ControlTemplate = controlTemplate;
                Key = key;
            }

            public ControlTemplate ControlTemplate { get; }

            public string Key { get; }
        }
    }
}
