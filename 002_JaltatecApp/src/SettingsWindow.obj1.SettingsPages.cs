/*
 * Copies values from a settings view model, and from L.T called with fixed dotted strings, into
 * the elements of the settings window, with one Invoke_ method per bound value. Each Invoke_
 * method first reads its source, either a view model property through a TryGet_ accessor or the
 * result of L.T. It then, where needed, turns that source into a Visibility or a display string
 * through a helper on dataRoot or the static SettingsWindow.CollapsedIf. Finally it writes the
 * result to one or two of the objNN element fields through XamlBindingSetters. Every write is
 * gated by testing the caller's phase argument against a bit mask, so a method only writes when
 * its mask and the phase share a set bit. When a view model accessor reports failure, the method
 * returns before any write and the element keeps its earlier value.
 */
namespace Jaltatec_App;

public sealed partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private partial class SettingsWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsWindow_Bindings
    {
        /// <summary>
        /// Reads HubTotalCount from the view model. It returns true with the count only when
        /// TryGet_ViewModel succeeds and hands back a non-null object; otherwise it returns false.
        /// </summary>
        private bool TryGet_ViewModel_HubTotalCount(out global::System.Int32 val)
        {
            // Both conditions are required. The null test covers an accessor that reports success
            // but yields null, so the property read below cannot throw a NullReferenceException in
            // that case.
            if (TryGet_ViewModel(out global::Jaltatec.Core.Settings.SettingsViewModel obj) && obj is not null)
            {
                val = obj.HubTotalCount;
                return true;
            }
            else
            {
                // C# requires an out parameter to be assigned on every path, so the failure branch
                // supplies 0. Callers must check the returned bool rather than treat 0 as a real
                // count, because an empty hub and an unreadable view model both produce 0 here.
                val = default(global::System.Int32);
                return false;
            }
        }
        /// <summary>
        /// Turns the view model's SaveError string into a Visibility through
        /// dataRoot.HasTextVisibility and applies it to obj45.
        /// </summary>
        private void Invoke_M_HasTextVisibility_2625955334(int phase)
        {
            // If SaveError cannot be read, the method leaves before calling dataRoot, so obj45 is
            // not reset and keeps whatever Visibility it already had.
            if(!TryGet_ViewModel_SaveError(out global::System.String obj))
            {
                return;
            }
            global::Microsoft.UI.Xaml.Visibility __value = dataRoot.HasTextVisibility(obj);
            // This is a bit test, not an equality test: any overlap with 0xC0000001 allows the
            // write. For example, phase 1 gives 1 & 0xC0000001 = 1, so the write happens; phase
            // 0x40000000 also passes, because that bit is part of this mask; phase 2 gives 0, so
            // nothing is written.
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj45, __value);
            }
        }
        /// <summary>
        /// This is the first of eight methods that differ only in the literal name and the target
        /// field. Each passes the selected category and its own name to
        /// dataRoot.CategoryVisibility, so a single SelectedCategory value drives the Visibility of
        /// every page element listed below.
        /// </summary>
        private void Invoke_M_CategoryVisibility_1259384768(int phase)
        {
            // The literal is the only per-page input. A category whose name on the view model side
            // no longer matches this string gets whatever Visibility CategoryVisibility returns
            // for a mismatch, so renaming a page means editing this literal as well.
            string categoryName = "general";
            
            // If SelectedCategory cannot be read, the method returns before any write, so the page
            // keeps its previous Visibility instead of being hidden.
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            // dataRoot is dereferenced only after the accessor succeeds, so a failed read never
            // reaches this call. When it is reached, dataRoot must refer to an object or the call
            // throws.
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            // This uses the same visibility mask as the other Visibility writers in this class:
            // 0xC0000001 includes bit 30, which the 0x80000001 mask used for text writes does not.
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj49, __value);
            }
        }
        /// <summary>
        /// Same pattern as the "general" method, with the name "privacy" and target obj50.
        /// </summary>
        private void Invoke_M_CategoryVisibility_905055936(int phase)
        {
            string categoryName = "privacy";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj50, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "appearance" and target obj51.
        /// </summary>
        private void Invoke_M_CategoryVisibility_1521675706(int phase)
        {
            string categoryName = "appearance";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj51, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "bar". Unlike its siblings, it drives two elements from one
        /// computed value.
        /// </summary>
        private void Invoke_M_CategoryVisibility_2861544313(int phase)
        {
            string categoryName = "bar";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                // obj52 and obj55 receive the identical Visibility on each call, so they change
                // together whenever this method writes.
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj52, __value);
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj55, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "widgets" and target obj53.
        /// </summary>
        private void Invoke_M_CategoryVisibility_54952155(int phase)
        {
            string categoryName = "widgets";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj53, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "notifications" and target obj54.
        /// </summary>
        private void Invoke_M_CategoryVisibility_1275732920(int phase)
        {
            string categoryName = "notifications";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj54, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "license" and target obj56.
        /// </summary>
        private void Invoke_M_CategoryVisibility_1096040555(int phase)
        {
            string categoryName = "license";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj56, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "about" and target obj57.
        /// </summary>
        private void Invoke_M_CategoryVisibility_3241863961(int phase)
        {
            string categoryName = "about";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj57, __value);
            }
        }
        /// <summary>
        /// Same pattern, with the name "advanced" and target obj58. It is the last of the eight
        /// category methods.
        /// </summary>
        private void Invoke_M_CategoryVisibility_986947514(int phase)
        {
            string categoryName = "advanced";
            
            if(!TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.CategoryVisibility(obj, categoryName);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj58, __value);
            }
        }
        /// <summary>
        /// The methods of this kind pass a fixed dotted string to L.T and write the returned string
        /// into a text property. L.T is called before the phase test, so the call happens on every
        /// invocation even when nothing is written.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3372701712(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.section");
            // The text mask 0x80000001 lacks bit 30. For example, phase 0x40000000 gives
            // 0x40000000 & 0x80000001 = 0, so this text write is skipped even though the
            // Visibility writers above would run for that phase; phase 1 passes both masks.
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                // default(string), which is null, is passed as the third argument on every text
                // write in this class.
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj59, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// One returned string feeds two targets: AutomationProperties.Name on obj60 and Text on
        /// obj61. The accessible name and the visible title therefore come from the same call.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4260954685(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.fullTrustWidgets.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj60, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj61, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj62 Text. Unlike the title method before it, it
        /// sets no automation name.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2214908227(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.fullTrustWidgets.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj62, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Like the full-trust title method: one string goes to obj63's automation name and to
        /// obj64's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3814190841(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.devWidgets.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj63, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj64, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj65 Text only.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3781567743(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.devWidgets.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj65, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one returned string between obj66's automation name and obj67's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2602286005(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.scriptWidgets.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj66, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj67, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj68 Text. This is the last of the three title and
        /// description pairs for this page.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1510984959(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.advanced.scriptWidgets.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj68, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj69 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1311819945(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.details.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj69, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets only the automation name on obj70. The visible label for the same action is written
        /// by the next method into obj71 from a different string, so the two can differ.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3431734294(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.settingsFile.openFolderAutomation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj70, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the visible label string into obj71 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1950801915(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.settingsFile.openFolder");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj71, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the title string into obj72 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1257835333(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.settingsFile.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj72, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the version title string into obj74 Text. The version value itself is written by
        /// FormatVersionBadge below into obj77.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1337953234(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.version.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj74, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the tagline string into obj76 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1255896916(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.about.tagline");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj76, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Reads AppVersion, formats it through dataRoot.FormatVersionBadge and writes it to obj77
        /// Text. It uses the text mask like the L.T methods, but unlike them it returns early,
        /// leaving obj77 unchanged, when AppVersion cannot be read.
        /// </summary>
        private void Invoke_M_FormatVersionBadge_3764026540(int phase)
        {
            if(!TryGet_ViewModel_AppVersion(out global::System.String obj))
            {
                return;
            }
            global::System.String __value = dataRoot.FormatVersionBadge(obj);
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj77, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes into the Content property of obj80, a ContentControl, rather than a TextBlock's
        /// Text. The same string therefore lands wherever that control displays its content.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3601434684(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.deactivate.button");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj80, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the title string into obj81 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3952742950(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.deactivate.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj81, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj82 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2991882174(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.deactivate.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj82, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj83 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2388799772(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj83, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets obj85's PlaceholderText. obj85 is also written by the next method, which gives it
        /// an automation name from a different string.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2679637362(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.placeholder");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(obj85, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// One string becomes obj85's automation name and obj87's Text. obj85 thus carries a
        /// placeholder from one call and an accessible name from this one.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4262822957(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj85, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj87, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the button string into obj86's Content.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1784178891(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.button");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj86, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj88 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3305183023(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj88, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj89 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_520359097(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.status.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj89, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the button string into obj92's Content, the same way the deactivate and activate
        /// buttons are filled.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2337582241(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.license.activate.buyButton");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj92, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj96 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1401553312(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.connected.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj96, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets obj97's Text. Whether obj97 is shown is decided separately by
        /// AllDisplaysHintVisibility in the next method, so the text is filled even while it is
        /// hidden.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_690796022(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.connected.allModeHint");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj97, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Reads DisplayMode, a SettingsOption, and passes it to
        /// dataRoot.AllDisplaysHintVisibility. The result becomes obj97's Visibility under the
        /// visibility mask.
        /// </summary>
        private void Invoke_M_AllDisplaysHintVisibility_3466479286(int phase)
        {
            // If DisplayMode cannot be read, obj97 keeps its previous Visibility. Its Text is
            // still set by the method above, which has no such early return.
            if(!TryGet_ViewModel_DisplayMode(out global::Jaltatec.Core.Settings.SettingsOption obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.AllDisplaysHintVisibility(obj);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj97, __value);
            }
        }
        /// <summary>
        /// Sets obj99's Text. Its Visibility comes from EmptyCountVisibility in the next method.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2167771366(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.connected.empty");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj99, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Passes the count from Displays to dataRoot.EmptyCountVisibility and applies the result
        /// to obj99.
        /// </summary>
        private void Invoke_M_EmptyCountVisibility_937007026(int phase)
        {
            // If the count cannot be read, the method returns before computing anything, so obj99
            // keeps its earlier Visibility rather than being hidden or shown.
            if(!TryGet_ViewModel_Displays_Count(out global::System.Int32 obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.EmptyCountVisibility(obj);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj99, __value);
            }
        }
        /// <summary>
        /// Writes the section string into obj100 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2962973912(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.placement.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj100, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// One string goes to obj101's automation name and obj102's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_474220861(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.mode.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj101, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj102, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj103 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1618083659(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.displays.mode.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj103, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj104 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_431250280(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.sources.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj104, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj105 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4265889897(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.sources.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj105, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj114 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2459761195(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.sound.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj114, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one string between obj115's automation name and obj116's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2453007628(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.sound.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj115, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj116, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj117 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2658618020(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.sound.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj117, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj118 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3322845704(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.toasts.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj118, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one string between obj119's automation name and obj120's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3516335074(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.position.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj119, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj120, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj121 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1451683266(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.position.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj121, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets only the automation name on obj122. The visible title goes to obj123 from a
        /// separate string in the next method, unlike the pairs above that share one call.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1573588716(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.maxVisible.inputAutomation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj122, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the title string into obj123 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_9393983(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.maxVisible.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj123, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj124 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_803723781(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.maxVisible.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj124, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets obj125's automation name. The next method names obj126 from a different string, so
        /// the two controls for this setting keep distinct accessible names.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4017263153(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.duration.sliderAutomation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj125, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets obj126's automation name from its own string.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4234888384(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.duration.inputAutomation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj126, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the unit string into obj127 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3890691469(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.duration.unit");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj127, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the title string into obj128 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1082424811(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.duration.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj128, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj129 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2417301169(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.duration.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj129, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the section string into obj130 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3398315850(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.general.section");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj130, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one string between obj131's automation name and obj132's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_3973293602(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.allowHigh.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj131, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj132, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj133 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1210735270(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.allowHigh.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj133, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one string between obj134's automation name and obj135's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2807078663(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.dnd.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj134, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj135, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj136 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_2430383597(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.dnd.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj136, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Shares one string between obj137's automation name and obj138's Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_371384954(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.enabled.title");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj137, __value, default(global::System.String));
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj138, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the description string into obj139 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1114355606(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.notifications.enabled.description");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj139, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Sets only obj143's automation name. The visible label obj145 gets a different string
        /// from the next method.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4097599818(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.widgets.config.backAutomation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj143, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Writes the label string into obj145 Text.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_4098669411(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.widgets.config.backLabel");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj145, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Reads WidgetsGuideDismissed and converts it through the static
        /// SettingsWindow.CollapsedIf instead of a dataRoot method, so this path does not touch
        /// dataRoot at all.
        /// </summary>
        private void Invoke_Jaltatec_App_SettingsWindow_M_CollapsedIf_2504303471(int phase)
        {
            // If the flag cannot be read, obj146 keeps its earlier Visibility.
            if(!TryGet_ViewModel_WidgetsGuideDismissed(out global::System.Boolean obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = global::Jaltatec_App.SettingsWindow.CollapsedIf(obj);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj146, __value);
            }
        }
        /// <summary>
        /// Gives obj146 its automation name. Its Visibility is written by the previous method, and
        /// the two writes use different masks, so a phase with only bit 30 set updates the
        /// Visibility but not the name.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_1005939369(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.widgets.guide.automation");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj146, __value, default(global::System.String));
            }
        }
        /// <summary>
        /// Reads AddedWidgetCount and passes it to dataRoot.NonEmptyCountVisibility. The one result
        /// is applied to both obj149 and obj150, so they receive the same Visibility on each call.
        /// </summary>
        private void Invoke_M_NonEmptyCountVisibility_1159776336(int phase)
        {
            // If the count cannot be read, neither element is written and both keep their previous
            // Visibility.
            if(!TryGet_ViewModel_AddedWidgetCount(out global::System.Int32 obj))
            {
                return;
            }
            Microsoft.UI.Xaml.Visibility __value = dataRoot.NonEmptyCountVisibility(obj);
            if(((phase & unchecked((int)0xC0000001))) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj149, __value);
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj150, __value);
            }
        }
        /// <summary>
        /// Sets obj150's Text. Its Visibility comes from NonEmptyCountVisibility above, so the hint
        /// text is filled whether or not the count currently shows it.
        /// </summary>
        private void Invoke_Jaltatec_App_Localization_L_M_T_204323829(int phase)
        {
            string __value = Jaltatec_App.Localization.L.T("settings.widgets.myWidgets.footerHint");
            if(((phase & unchecked((int)0x80000001)) != 0))
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj150, __value, default(global::System.String));
            }
        }
    }
}
