using ZalroRia.DataModels;

namespace ZalroRia.PipeHandling.Wizard
{
    /// <summary>
    /// Request sent from parent wizard process to elevated process.
    /// Contains all data needed to execute wizard tasks.
    /// </summary>
    public sealed class WizardPipeRequest
    {
        /// <summary>
        /// The wizard configuration data containing all task settings.
        /// </summary>
        public WizardData WizardData { get; set; }
    }
}
