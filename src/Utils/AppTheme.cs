/*
 * Enumerates the two app themes, Light and Dark, that IThemeManager applies.
 */
namespace ZalroRia.Utils;

public enum AppTheme { Light, Dark }
