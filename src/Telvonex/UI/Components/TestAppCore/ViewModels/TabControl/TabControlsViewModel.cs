/*
 * Keeps the list of tab view models for a tab control demo page and lets the user grow or shrink
 * it. The constructor seeds four tabs through AddTab, which cycles through four view model types
 * so that neighbouring tabs have different types. The two commands wrap AddTab and RemoveLastTab,
 * and removing is allowed only while more than one tab remains.
 */
using Telvonex.UI.Components.TestAppCore.Commands;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Telvonex.UI.Components.TestAppCore.ViewModels.TabControl
{
    /// <summary> Defines the logic for the <see cref="Telvonex.UI.Components.UserControls.TabControl"/> in the <see cref="TestApp"/> </summary>
    internal class TabControlsViewModel : BaseViewModel, IWorkspaceViewModel
    {
        /// <summary> The items used to populate the <see cref="Telvonex.UI.Components.UserControls.TabControl"/> in the <see cref="TestApp"/> </summary>
        public ObservableCollection<ITabItemViewModel> TabItemViewModels { get; } = new ObservableCollection<ITabItemViewModel>();

        public string Name { get; } = "Tab Controls";
        
        /// <summary> Instantiates a new <see cref="TabControlsViewModel"/> </summary>
        public TabControlsViewModel()
        {
            // Add 4 genuinely-unique viewmodels
            for (var i = 0; i < 4; ++i) AddTab();

            RemoveLastTabCommand    = new Command(RemoveLastTab, RemoveLastTabCanExecute);
            AddTabCommand           = new Command(AddTab);
        }
        
        public ICommand RemoveLastTabCommand { get; }
        public ICommand AddTabCommand { get; }

        private void AddTab()
        {
            // The number comes from the current count, so after the last tab is removed the next
            // add reuses its number: removing "Item 4" and adding again gives "Item 4".
            var itemNumber   = TabItemViewModels.Count + 1;
            var headerTitle = $"Item {itemNumber}";

            // The remainder rotates the type: items 1, 2, 3 and 4 become TabItem2, TabItem3,
            // TabItem4 and TabItemViewModel, and item 5 starts over with TabItem2.
            switch (itemNumber % 4)
            {
                case 0:     TabItemViewModels.Add(new TabItemViewModel  { HeaderTitle = headerTitle }); return;
                case 1:     TabItemViewModels.Add(new TabItem2ViewModel { HeaderTitle = headerTitle }); return;
                case 2:     TabItemViewModels.Add(new TabItem3ViewModel { HeaderTitle = headerTitle }); return;
                case 3:     TabItemViewModels.Add(new TabItem4ViewModel { HeaderTitle = headerTitle }); return;
                default:    return;
            }
        }

        /// <summary>
        /// Keeping at least one tab also keeps the RemoveAt index below from going negative.
        /// </summary>
        private bool RemoveLastTabCanExecute() => TabItemViewModels.Count > 1;
        private void RemoveLastTab() => TabItemViewModels.RemoveAt(TabItemViewModels.Count - 1);
    }

    /// <summary>
    /// These four types have the same shape, but each one is a separate type.
    /// </summary>
    internal class TabItem2ViewModel : BaseViewModel, ITabItemViewModel { public string HeaderTitle { get => Get<string>(); set => Set(value); } }
    internal class TabItem3ViewModel : BaseViewModel, ITabItemViewModel { public string HeaderTitle { get => Get<string>(); set => Set(value); } }
    internal class TabItem4ViewModel : BaseViewModel, ITabItemViewModel { public string HeaderTitle { get => Get<string>(); set => Set(value); } }
    internal class TabItemViewModel  : BaseViewModel, ITabItemViewModel { public string HeaderTitle { get => Get<string>(); set => Set(value); } }

}
