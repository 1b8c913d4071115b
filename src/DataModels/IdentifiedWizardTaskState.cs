/*
 * Pairs a wizard task's title and type string with its TaskState value.
 */
using ZalroRia.Wizard.Interfaces;

namespace ZalroRia.DataModels
{
    public class IdentifiedWizardTaskState
    {
        public string Title { get; set; }
        public string TaskType { get; set; }
        public TaskState State { get; set; }
    }
}
