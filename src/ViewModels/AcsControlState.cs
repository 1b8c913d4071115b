/*
 * Three control states: Idle, Downloading and Processing.
 */
namespace ZalroRia.ViewModels;

internal enum AcsControlState
{
    Idle,
    Downloading,
    Processing
}
