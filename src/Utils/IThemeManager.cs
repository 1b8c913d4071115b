/*
 * Lists themes and reports the selected and current app theme. It applies a chosen theme, or the
 * Windows theme with Light as the default fallback, and signals changes.
 */
using System;
using System.Collections.Generic;
using Telvonex.UI.Components;

namespace ZalroRia.Utils;

public interface IThemeManager
{
    IReadOnlyList<Theme> Themes { get; }

    Theme SelectedTheme { get; }

    AppTheme CurrentAppTheme { get; }

    event EventHandler<AppTheme> AppThemeChanged;

    void Apply(AppTheme theme);

    void ApplyWindowsThemeOrDefault(AppTheme fallback = AppTheme.Light);
}
