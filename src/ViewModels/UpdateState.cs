/*
 * Update states, declared in order from Initial through to Success and Failed.
 */
namespace ZalroRia.ViewModels;

public enum UpdateState
{
    Initial,
    Downloading,
    Validating,
    Installing,
    Success,
    Failed
}
