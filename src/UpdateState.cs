/// <summary>
/// Stages of an update, with Success and Failed as final outcomes.
/// </summary>
public enum UpdateState
{
    Initial,
    Downloading,
    Validating,
    Installing,
    Success,
    Failed
}
