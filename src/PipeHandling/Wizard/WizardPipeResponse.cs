using System.Collections.Generic;
using ZalroRia.DataModels;

namespace ZalroRia.PipeHandling.Wizard
{
    /// <summary>
    /// Response sent from elevated process back to parent wizard process.
    /// Contains the results of wizard task execution.
    /// </summary>
    public sealed class WizardPipeResponse
    {
        /// <summary>
        /// Indicates whether any errors occurred during task execution.
        /// </summary>
        public bool HasErrors { get; set; }
        
        /// <summary>
        /// Optional error message if errors occurred.
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// List of task execution results.
        /// </summary>
        public List<IdentifiedWizardTaskState> TaskResults { get; set; } = new();
    }
}
