namespace ZalroRia.PoeMcu.ViewModels;

/// <summary>
/// Placeholder shown where a value has not been read yet.
/// </summary>
internal static class ViewModelText
{
  /// <summary>
  /// A dash rather than an empty string, so an unread value can be told apart from an empty one.
  /// </summary>
  public const string NotReadYet = "—";
}
