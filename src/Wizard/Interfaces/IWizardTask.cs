/*
 * Defines the task states and the IWizardTask contract: a titled, typed task with a state, an
 * elevation flag, optional content, Execute and UpdateState.
 */
namespace ZalroRia.Wizard.Interfaces;

public enum TaskState
{
    NotStarted,
    Ongoing,
    Success,
    Skipped,
    Fail
}

public interface IWizardTask
{
    public string Title { get; }
    public TaskState State { get; }
    public bool RequiresElevation { get; }
    public void Execute();
    public bool ShowMoreDetails { get; }
    public string TaskType { get; }
    public void UpdateState(TaskState newState);
    public string? ContentData { get; }
}
