using System.Windows;
using ZalroRia.Configuration;
using ZalroRia.Utils;

namespace ZalroRia.Settings
{
  /// <summary>
  /// Asks through the program's message box whether the wizard should run again. The question
  /// needs the main window as its owner.
  /// </summary>
  public class WpfWizardRestartConfirmation : IWizardRestartConfirmation
  {
    public WizardRestartConfirmation Confirm()
    {
      if (Application.Current?.MainWindow is not { IsLoaded: true })
        return WizardRestartConfirmation.OwnerUnavailable;

      var text = AppInfo.Translation.SettingsPage;
      return UIManager.MessageBox(text.RerunWizardDialog ?? string.Empty, text.RerunWizard ?? string.Empty, MessageBoxButton.YesNo) == MessageBoxResult.Yes
        ? WizardRestartConfirmation.Confirmed
        : WizardRestartConfirmation.Canceled;
    }
  }
}
