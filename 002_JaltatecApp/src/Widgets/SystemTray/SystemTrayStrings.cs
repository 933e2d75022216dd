/*
 * Looks up each tray UI string through L.T. When the lookup returns the key itself, it falls back
 * to a built-in Portuguese, Spanish or English text chosen by Strings.Language. Any language other
 * than "pt-BR" or "es" gets English.
 */
using Jaltatec_App.Localization;
using Jaltatec.Core.Localization;

namespace Jaltatec_App.Widgets.SystemTray;

// Strings shared by the tray UI, with built-in fallbacks when a localization key is missing.
internal static class SystemTrayStrings
{
    public static string Title => Resolve("systemTray.title", "Bandeja do sistema", "Bandeja del sistema", "System tray");

    public static string HiddenIcons => Resolve("systemTray.hiddenIcons", "Ícones ocultos", "Iconos ocultos", "Hidden icons");

    public static string ShowHiddenIcons => Resolve("systemTray.showHiddenIcons", "Mostrar ícones ocultos", "Mostrar iconos ocultos", "Show hidden icons");

    public static string EmptyHiddenIcons => Resolve("systemTray.noHiddenIcons", "Nenhum ícone oculto", "No hay iconos ocultos", "No hidden icons");

    public static string Hint => Resolve("systemTray.hint", "Clique para abrir · botão direito para menu", "Clic para abrir · clic derecho para menú", "Click to open · right-click for menu");

    public static string OverflowTooltip(int count)
    {
        // A count of zero or below shows the generic show-hidden prompt instead of a number.
        if (count <= 0)
        {
            return ShowHiddenIcons;
        }

        string locale = L.T("systemTray.overflowCount");
        // This probe only checks that a localized format exists; L.F then fills in the count.
        if (!string.Equals(locale, "systemTray.overflowCount", System.StringComparison.Ordinal))
        {
            return L.F("systemTray.overflowCount", count);
        }

        // Singular only for exactly one, so 3 gives "3 hidden icons".
        return Strings.Language switch
        {
            "pt-BR" => count == 1 ? "1 ícone oculto" : $"{count} ícones ocultos",
            "es" => count == 1 ? "1 icono oculto" : $"{count} iconos ocultos",
            _ => count == 1 ? "1 hidden icon" : $"{count} hidden icons"
        };
    }

    private static string Resolve(string key, string ptBr, string es, string en)
    {
        string value = L.T(key);
        // A value equal to the key means no translation was found.
        if (!string.Equals(value, key, System.StringComparison.Ordinal))
        {
            return value;
        }

        return Strings.Language switch
        {
            "pt-BR" => ptBr,
            "es" => es,
            _ => en
        };
    }
}
