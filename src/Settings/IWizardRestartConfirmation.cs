/*
 * Declares a confirmation call returning one of three restart outcomes.
 */
namespace ZalroRia.Settings
{
  public enum WizardRestartConfirmation
  {
    Confirmed,
    Canceled,
    OwnerUnavailable
  }

  public interface IWizardRestartConfirmation
  {
    WizardRestartConfirmation Confirm();
  }
}
