/*
 * Reports whether a page's inputs are valid and signals when that changes.
 */
namespace ZalroRia.Wizard.Interfaces;

public interface IValidatablePage
{
    bool AreInputsValid { get; }

    event System.EventHandler? InputValidityChanged;
}
