/*
 * Builds an ordered list of wizard pages once, at construction, and steps through it with an
 * index. Every page except the summary receives the same WizardData, so all of them write into one
 * shared object. The summary page is always last and is left out of the step counts.
 */
using ZalroRia.DataModels;
using ZalroRia.Wizard.Pages;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ZalroRia.Wizard;

public class WizardController
{
    private readonly WizardData _currentWizardData = new();
    private int _currentIndex = 0;
    private List<Page> _wizardPages;
    public WizardData CurrentWizardData => _currentWizardData;
    public bool IsFirstPage => _currentIndex == 0;
    /// <summary>
    /// For example, with 6 pages this is true at index 4, the page just before the summary.
    /// </summary>
    public bool IsLastPageBeforeSummary => _currentIndex == _wizardPages.Count - 2;

    public int CurrentStep => _currentIndex + 1;
    /// <summary>
    /// For example, theme, computer name, date and time, one network page and the summary make 5
    /// pages and 4 steps. A workstation with two NICs has 7 pages and 6 steps.
    /// </summary>
    public int TotalSteps => _wizardPages.Count - 1;

    public WizardController()
    {
        InitializeWizardPages();
    }

    private void InitializeWizardPages()
    {
        _wizardPages = new List<Page>
        {
            new ThemeSettingPage(_currentWizardData),
            new ComputerNamePage(_currentWizardData),
        };

        // Add PowerSettingPage for workstations
        if (NvrModel.IsWorkstation)
        {
            _wizardPages.Add(new PowerSettingPage(_currentWizardData));
        }
        // Add Date and Time page
        _wizardPages.Add(new DateAndTimePage(_currentWizardData));

        // Get the list of NICs
        var nicPropertiesList = NvrModel.NicPropertiesList;

        // Ensure at least one NIC properties instance exists
        if (nicPropertiesList.Count == 0)
        {
            // This guarantees that index 0 exists for the first network page below.
            nicPropertiesList.Add(new NicProperties("", "", null)); // Default empty NIC
        }

        // Add network pages for the current NIC, and a second if supported
        _wizardPages.Add(new NetworkPage(_currentWizardData, nicPropertiesList[0]));

        // The second network page is added only when NbrOfNics is exactly 2. If the list holds
        // just one entry, an empty NicProperties is used in its place.
        if (NvrModel.NbrOfNics == 2)
        {
            _wizardPages.Add(new NetworkPage(_currentWizardData,
                nicPropertiesList.Count > 1 ? nicPropertiesList[1] : new NicProperties("", "", null)));
        }

        // Add the Summary page last
        _wizardPages.Add(new WizardSummaryPage());
    }

    public Page GetCurrentPage()
    {
        return _wizardPages[_currentIndex];
    }

    public Page? GetNextPage()
    {
        // On the summary page this returns null and leaves the index unchanged.
        if (_currentIndex < _wizardPages.Count - 1)
        {
            _currentIndex++;
            return _wizardPages[_currentIndex];
        }
        return null;
    }

    public Page? GetPreviousPage()
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            return _wizardPages[_currentIndex];
        }
        return null;
    }
    public Page? GetLastPage()
    {
        if (_wizardPages != null && _wizardPages.Count > 0)
        {
            return _wizardPages[^1]; // Last element
        }
        return null;
    }

    /// <summary>
    /// The list built in the constructor always holds at least five pages, so ^2 is in range.
    /// </summary>
    public Page? GetLastPageBeforeSummary()
    {
        if (_wizardPages != null && _wizardPages.Count > 0)
        {
            return _wizardPages[^2]; // Second to last element
        }
        return null;
    }
}
