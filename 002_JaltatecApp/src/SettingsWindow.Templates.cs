using System.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Jaltatec_App
{
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// XamlReader.Load needs the default namespace declared on the root. The icons prefix is
        /// for HugeIcon in category tiles.
        /// </summary>
        private const string TemplateNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:icons=\"using:Jaltatec_App.Icons\"";

        private static DataTemplate LoadTemplate(string content)
        {
            return (DataTemplate)XamlReader.Load($"<DataTemplate {TemplateNamespaces}>{content}</DataTemplate>");
        }

        private static string XamlText(string text)
        {
            // The "{}" prefix stops XAML from reading text that begins with "{" as a markup
            // extension. Escape handles quotes, ampersands and angle brackets, so "A & B" becomes
            // "{}A &amp; B". Null gives an empty label.
            return "{}" + SecurityElement.Escape(text ?? string.Empty);
        }

        // Widget entry: label shown once per item
        private static DataTemplate CreateWidgetLabelTemplate()
        {
            return LoadTemplate(
                "<TextBlock Text=\"{Binding Label, Mode=OneTime}\"/>");
        }

        // Setting option: label follows changes of the option
        private static DataTemplate CreateOptionLabelTemplate()
        {
            return LoadTemplate(
                "<TextBlock Text=\"{Binding Label, Mode=OneWay}\"/>");
        }

        // Notification source: name with sound and show switches written back to the source
        private static DataTemplate CreateNotificationSourceTemplate()
        {
            // Localized text goes into attribute values, so it is escaped first.
            string soundLabel = XamlText(Localization.L.T("settings.notifications.source.sound"));
            string showLabel = XamlText(Localization.L.T("settings.notifications.source.show"));

            return LoadTemplate(
                "<Grid>" +
                "<TextBlock Text=\"{Binding Name, Mode=OneTime}\"/>" +
                $"<TextBlock Text=\"{soundLabel}\"/>" +
                $"<ToggleSwitch IsOn=\"{{Binding SoundEnabled, Mode=TwoWay}}\" AutomationProperties.Name=\"{soundLabel}\"/>" +
                $"<TextBlock Text=\"{showLabel}\"/>" +
                $"<ToggleSwitch IsOn=\"{{Binding Enabled, Mode=TwoWay}}\" AutomationProperties.Name=\"{showLabel}\"/>" +
                "</Grid>");
        }

        // Settings category tile
        private static DataTemplate CreateCategoryTemplate()
        {
            return LoadTemplate(
                "<Grid>" +
                "<Border/>" +
                "<TextBlock/>" +
                "<icons:HugeIcon/>" +
                "</Grid>");
        }
    }
}
