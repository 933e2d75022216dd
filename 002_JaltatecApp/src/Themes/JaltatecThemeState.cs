/*
 * Holds the app-wide element theme, starting as Dark; Set keeps Light or Dark as given and
 * resolves any other value from the application's requested theme.
 */
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Themes;

internal static class JaltatecThemeState
{
    public static ElementTheme Current { get; private set; } = ElementTheme.Dark;

    public static void Set(ElementTheme requested)
    {
        Current = requested switch
        {
            ElementTheme.Light => ElementTheme.Light,
            ElementTheme.Dark => ElementTheme.Dark,
            _ => Microsoft.UI.Xaml.Application.Current?.RequestedTheme == ApplicationTheme.Dark
                ? ElementTheme.Dark
                : ElementTheme.Light
        };
    }
}
