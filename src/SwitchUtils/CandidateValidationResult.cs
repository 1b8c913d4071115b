/*
 * Three outcomes for validating a candidate: online, retry, or terminal.
 */
namespace ZalroRia.SwitchUtils
{
    internal enum CandidateValidationResult
    {
        Online,
        Retry,
        Terminal
    }
}
