/*
 * Lets the user edit the computer name, starting from the current machine name. Each text change
 * re-runs the regex check, colours the text box border, raises InputValidityChanged when validity
 * flips and enables the restore button only while the text differs from the machine name.
 * CommitData copies the name and the changed flag into the shared wizard data, but only while the
 * input is valid.
 */
using System;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ZalroRia.Configuration;
using ZalroRia.DataModels;
using ZalroRia.Wizard.Interfaces;
using Brush = System.Windows.Media.Brush;

namespace ZalroRia.Wizard.Pages;

public partial class ComputerNamePage : System.Windows.Controls.Page, IValidatablePage, IDataCommitter
{
    private readonly WizardData _wizardData;
    /// <summary>
    /// True while the box text differs from Environment.MachineName; copied into the wizard data on
    /// commit.
    /// </summary>
    private bool _isContentChangedLocal;

    private bool _areInputsValid;
    public bool AreInputsValid
    {
        get => _areInputsValid;
        private set
        {
            // Raising the event only on an actual flip keeps listeners from hearing repeated
            // identical results.
            if (_areInputsValid != value)
            {
                _areInputsValid = value;
                InputValidityChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public event EventHandler InputValidityChanged;

    /// <summary>
    /// Accepts 1 to 15 letters, digits and hyphens that start and end with a letter or digit and
    /// are not all digits: "PC-01" passes, while "12345", "-PC" and any 16-character name fail.
    /// </summary>
    private static readonly Regex ComputerNameRegex = new Regex(
        @"^(?!\d+$)[a-zA-Z0-9]([a-zA-Z0-9\-]{0,13}[a-zA-Z0-9])?$",
        RegexOptions.Compiled
    );

    private readonly Translations translation = AppInfo.Translation;

    public ComputerNamePage(WizardData wizardData)
    {
        _wizardData = wizardData;
        InitializeComponent();
        // Load computer name
        ComputerNameTextBox.Text = Environment.MachineName;
        // The argument is a bool rather than a TextBox, so this call only sets AreInputsValid and
        // leaves the border untouched.
        ValidateInput(AreInputsValid);

        // Translations
        ComputernameHeader.Text = translation.Wizard.NameComputer;
        ComputernameInfo.Text = translation.Wizard.ComputerNameInfo;
        TooltipMaxLengthRestriction.Text = translation.Wizard.InputErrorTooLong;
        TooltipCharacterRestriction.Text = translation.Wizard.InputError;
        TooltipNumberRestriction.Text = translation.Wizard.InputErrorOnlyDigits;
        TooltipEmptyRestriction.Text = translation.Wizard.InputErrorEmpty;
        TooltipRestoreButton.Text = translation.Wizard.RestoreComputerName;
    }

    private void ResetComputerNameButton_Click(object sender, RoutedEventArgs e)
    {
        ComputerNameTextBox.Text = Environment.MachineName;
        // Clears the committed changed flag directly, without waiting for CommitData.
        _wizardData.ComputerNameSettings.IsContentChanged = false;
        ValidateInput(sender);
    }

    private void ValidateInput(object sender)
    {
        // Trim whitespace and validate with regex
        var input = ComputerNameTextBox.Text.Trim();
        AreInputsValid = ComputerNameRegex.IsMatch(input);

        // Set border color based on validity
        if (sender is System.Windows.Controls.TextBox textBox)
        {
            if (AreInputsValid)
            {
                textBox.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
            }
            else
            {
                var errorBorderBrush = (Brush)FindResource("Telvonex.Brushes.Validation.Error");
                textBox.BorderBrush = errorBorderBrush;
            }
        }
    }

    private void ComputerNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateInput(sender);
        _isContentChangedLocal = ComputerNameTextBox.Text != Environment.MachineName;
        ResetComputerNameButton.IsEnabled = _isContentChangedLocal;
    }

    public void CommitData()
    {
        // Invalid input leaves the previously committed name and flag as they were.
        if (AreInputsValid)
        {
            _wizardData.ComputerNameSettings.ComputerName = ComputerNameTextBox.Text;
            _wizardData.ComputerNameSettings.IsContentChanged = _isContentChangedLocal;
        }
    }
}
