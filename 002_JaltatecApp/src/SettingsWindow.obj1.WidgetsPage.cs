/*
 * Applies localized text and a few view-model-driven values to named elements of the settings
 * window: the widget list and hub, the widget tabs, guide steps, bar dimensions, appearance,
 * general settings and the sidebar. Each Invoke method works out one value and writes it through a
 * XamlBindingSetters call to one or two objN targets. The value is either an L.T lookup with a
 * fixed key, or a call to EmptyCountVisibility, VisibleIf or TabLabel on a number or flag read
 * through a TryGet_ViewModel helper. A write happens only when the phase argument shares a bit
 * with that method's mask. CompleteUpdate takes the pending table of these invokers, puts an empty
 * table in its place, and calls each entry with the same phase.
 */
#pragma warning disable CA1823,CS0169,CS0414,CS0612,CS0618,CS1591,CS8308
namespace Jaltatec_App
{
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.Jaltatec_AppVtableClasses.Jaltatec_App_Widgets_NetworkTraffic_NetworkTrafficBarItem_NetworkTrafficBarItem_obj1_BindingsWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    public sealed partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.Jaltatec_AppVtableClasses.Jaltatec_App_Widgets_NetworkTraffic_NetworkTrafficBarItem_NetworkTrafficBarItem_obj1_BindingsWinRTTypeDetails))]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        private partial class SettingsWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsWindow_Bindings
        {
            // Update methods based on the original expression : 'EmptyCountVisibility(ViewModel.AddedWidgetCount)'
            private void Invoke_M_EmptyCountVisibility_1159776336(global::System.Int32 phase)
            {
                // Receives the widget count from the TryGet helper. It is only meaningful when
                // that helper returns true.
                global::System.Int32 valueNotNull;
                // When the helper reports false, the method returns before EmptyCountVisibility
                // runs. obj151 then keeps whatever Visibility it already had; no fallback value is
                // written.
                if (!TryGet_ViewModel_AddedWidgetCount(out valueNotNull))
                {
                    return;
                }
                // EmptyCountVisibility is an instance call on dataRoot. The count-to-Visibility
                // mapping lives on that object, and this method only forwards the integer.
                var result = dataRoot.EmptyCountVisibility(valueNotNull);
                // Int32.MinValue + 0x40000001 is 0x80000000 | 0x40000000 | 1 = 0xC0000001. For
                // example, phase 0x40000000 gives 0x40000000 & 0xC0000001 = 0x40000000, which is
                // nonzero, so the Visibility is written. Phase 0 writes nothing.
                if ((phase & (global::System.Int32.MinValue + 0x40000001)) != 0)
                {
                    // The setter takes the Visibility value directly, with no cast and no third
                    // argument, unlike the string setters below.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj151, result);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.myWidgets.emptyTitle'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_749502504(global::System.Int32 phase)
            {
                // L.T runs before the phase test. The lookup happens on every call, even when the
                // mask then discards the result.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.myWidgets.emptyTitle");
                // Int32.MinValue + 1 is 0x80000001, so only bits 31 and 0 count. Bit 30 is left
                // out, which the count-driven methods accept. Phase 0x40000000 therefore looks up
                // this title but does not write it, while obj151's Visibility would still update.
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // The result is cast to String before it is handed to the setter. The same
                    // null third argument appears on every string setter in this class.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj152, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.myWidgets.emptyAction'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1246823668(global::System.Int32 phase)
            {
                // Same fixed-key pattern and 0x80000001 mask as the empty title. The only
                // difference is the target property: ContentControl.Content on obj153.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.myWidgets.emptyAction");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // Content accepts any object. Passing the cast string makes the button display
                    // plain text.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj153, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.categoriesAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2459366634(global::System.Int32 phase)
            {
                // obj154 receives only an accessible name from this class. Nothing here writes
                // visible text to it.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.categoriesAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj154, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : 'my:SettingsWindow.VisibleIf(ViewModel.HasUnavailableHubWidgets)'
            private void Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_720401545(global::System.Int32 phase)
            {
                // This holds a bool rather than an int. The helper that fills it reads
                // HasUnavailableHubWidgets.
                System.Boolean valueNotNull;
                // On a false return, obj155's Visibility is left unchanged, exactly as in the
                // count-based methods.
                if (!TryGet_ViewModel_HasUnavailableHubWidgets(out valueNotNull))
                {
                    return;
                }
                // VisibleIf is called statically on SettingsWindow, not through dataRoot. Its
                // result depends only on the flag passed in.
                var result = global::Jaltatec_App.SettingsWindow.VisibleIf(valueNotNull);
                // Same 0xC0000001 mask as the other data-driven methods. A phase that sets only
                // bit 30 still updates obj155.
                if ((phase & (global::System.Int32.MinValue + 0x40000001)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj155, result);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.catalogAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1435677887(global::System.Int32 phase)
            {
                // Accessible name for obj156. Like obj154, it gets no visible text here.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.catalogAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj156, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.emptySearch'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3890740174(global::System.Int32 phase)
            {
                // obj157 receives its Text from this key and its Visibility from
                // Invoke_M_EmptyCountVisibility_596637820.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.emptySearch");
                // Because of the 0x80000001 mask, phase 0x40000000 leaves obj157's text alone. The
                // Visibility method in the same pass would still run its write.
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj157, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : 'EmptyCountVisibility(ViewModel.HubItems.Count)'
            private void Invoke_M_EmptyCountVisibility_596637820(global::System.Int32 phase)
            {
                // Holds the item count of ViewModel.HubItems. This is a separate source from
                // AddedWidgetCount, used for obj151, and from HubTotalCount, used for the explore
                // tab label.
                global::System.Int32 valueNotNull;
                // A false return skips the write, so obj157 stays shown or hidden as it was.
                if (!TryGet_ViewModel_HubItems_Count(out valueNotNull))
                {
                    return;
                }
                // The same dataRoot.EmptyCountVisibility handles both the widget list and the hub
                // search. The two cases differ only in which count is passed and which element
                // receives the result.
                var result = dataRoot.EmptyCountVisibility(valueNotNull);
                if ((phase & (global::System.Int32.MinValue + 0x40000001)) != 0)
                {
                    // This writes Visibility on obj157, the element whose Text comes from the
                    // emptySearch key. Text and visibility are updated by separate calls.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj157, result);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.unavailableBanner'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_111774449(global::System.Int32 phase)
            {
                // Banner text for obj158. Whether obj158 is shown is not decided in this method.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.unavailableBanner");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj158, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.openAdvanced'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_4177735841(global::System.Int32 phase)
            {
                // The open-advanced caption becomes obj159's Content through the ContentControl
                // setter.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.openAdvanced");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj159, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.searchPlaceholder'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3542740446(global::System.Int32 phase)
            {
                // A single lookup feeds two properties of obj160. Its placeholder and its
                // accessible name always carry the same string after this runs.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.searchPlaceholder");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // The placeholder is written first, then the automation name. Both use the
                    // same result and sit behind the same mask test.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(obj160, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj160, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.tabs.automation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1628630351(global::System.Int32 phase)
            {
                // obj161 gets the tabs' accessible name. The visible tab captions come from the
                // TabLabel methods further down.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.tabs.automation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj161, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.myWidgets.editOnBarAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3537018558(global::System.Int32 phase)
            {
                // The accessible name of obj162 comes from the editOnBarAutomation key. The
                // visible caption from editOnBar goes to obj167 instead.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.myWidgets.editOnBarAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj162, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.importZipTooltip'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1498310382(global::System.Int32 phase)
            {
                // obj163's tooltip comes from this key and its accessible name from
                // importZipAutomation in the next method. Two lookups, one for each property.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.importZipTooltip");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // ToolTipService.ToolTip is set to the plain string, so the tooltip shows this
                    // text as is.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj163, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.importZipAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2931300312(global::System.Int32 phase)
            {
                // The second of the two writes to obj163. The visible import caption is a third
                // key, written to obj166.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.importZipAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj163, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.addWidget'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_455979395(global::System.Int32 phase)
            {
                // One lookup serves two elements: obj164 gets it as an accessible name and obj165
                // as TextBlock text.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.addWidget");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // Both setters run inside one mask test. Either both targets update in a given
                    // phase or neither does.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj164, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj165, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.hub.importZip'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2134629301(global::System.Int32 phase)
            {
                // The visible import caption. It is independent of obj163's tooltip and name keys.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.importZip");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj166, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.myWidgets.editOnBar'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2993967479(global::System.Int32 phase)
            {
                // The visible edit-on-bar text for obj167. Its accessible counterpart is applied
                // to obj162.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.myWidgets.editOnBar");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj167, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : 'my:SettingsWindow.TabLabel('settings.widgets.tabs.myWidgets', ViewModel.AddedWidgetCount)'
            private void Invoke_M_TabLabel_2573404377(global::System.Int32 phase)
            {
                
                // The localization key is held as a raw string and passed to TabLabel unresolved.
                // TabLabel receives the key, not translated text.
                global::System.String valueNotNull = "settings.widgets.tabs.myWidgets";
                global::System.Int32 valueNotNull_1;
                // If AddedWidgetCount is unavailable, the whole label write is skipped, including
                // its localized part. obj168 keeps its previous text.
                if (!TryGet_ViewModel_AddedWidgetCount(out valueNotNull_1))
                {
                    return;
                }
                // TabLabel runs on dataRoot with the key and the count. For example, the key
                // 'settings.widgets.tabs.myWidgets' with a count of 3 is passed exactly as given,
                // and the formatting of the two belongs to TabLabel.
                var result = dataRoot.TabLabel(valueNotNull, valueNotNull_1);
                // This uses the 0xC0000001 mask. Phase 0x80000000 gives 0x80000000 & 0xC0000001 =
                // 0x80000000, which is nonzero, so the tab text is written.
                if ((phase & (global::System.Int32.MinValue + 0x40000001)) != 0)
                {
                    // The setter targets SelectorBarItem.Text, so the count appears in the tab
                    // caption itself.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_SelectorBarItem_Text(obj168, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : 'my:SettingsWindow.TabLabel('settings.widgets.tabs.explore', ViewModel.HubTotalCount)'
            private void Invoke_M_TabLabel_2872303410(global::System.Int32 phase)
            {
                
                // The same TabLabel pattern as the my-widgets tab, with the explore key.
                global::System.String valueNotNull = "settings.widgets.tabs.explore";
                global::System.Int32 valueNotNull_1;
                // HubTotalCount feeds this label, while the empty-search visibility uses
                // HubItems.Count. The tab count and the empty check come from different
                // properties.
                if (!TryGet_ViewModel_HubTotalCount(out valueNotNull_1))
                {
                    return;
                }
                var result = dataRoot.TabLabel(valueNotNull, valueNotNull_1);
                if ((phase & (global::System.Int32.MinValue + 0x40000001)) != 0)
                {
                    // Writes obj169's SelectorBarItem text. A failed count read above leaves it
                    // unchanged.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_SelectorBarItem_Text(obj169, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.dismiss'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_428555664(global::System.Int32 phase)
            {
                // One dismiss string becomes both obj170's tooltip and its accessible name.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.dismiss");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // Tooltip first, then automation name. Both sit behind the same 0x80000001
                    // test.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj170, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj170, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step3.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_842416489(global::System.Int32 phase)
            {
                // Step 3 title for obj171. Each guide step uses separate title and description
                // keys and separate targets.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step3.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj171, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step3.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_740808583(global::System.Int32 phase)
            {
                // Step 3 description for obj172.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step3.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj172, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step2.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2179741028(global::System.Int32 phase)
            {
                // Step 2 title for obj173. The steps are listed here in 3, 2, 1 order; each method
                // writes only its own element, so this order alone does not decide how they appear
                // on screen.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step2.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj173, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step2.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1797358252(global::System.Int32 phase)
            {
                // Step 2 description for obj174.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step2.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj174, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step1.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_467935711(global::System.Int32 phase)
            {
                // Step 1 title for obj175.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step1.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj175, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.widgets.guide.step1.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2755429329(global::System.Int32 phase)
            {
                // Step 1 description for obj176.
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.guide.step1.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj176, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.dimensions.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2064733574(global::System.Int32 phase)
            {
                // Section heading for the bar dimension controls, written to obj177.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.dimensions.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj177, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.spacing.sliderAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1826181557(global::System.Int32 phase)
            {
                // The spacing slider, obj178, and the spacing input, obj179, get different
                // accessible names from separate keys. Assistive technology can therefore tell the
                // two controls apart.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.spacing.sliderAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj178, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.spacing.inputAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_4187836746(global::System.Int32 phase)
            {
                // Accessible name for the spacing input box, obj179.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.spacing.inputAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj179, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.spacing.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1404298139(global::System.Int32 phase)
            {
                // Visible spacing title for obj180. This is separate from the two automation names
                // above.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.spacing.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj180, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.spacing.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3855950429(global::System.Int32 phase)
            {
                // Spacing description text for obj181.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.spacing.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj181, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.density.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2402071330(global::System.Int32 phase)
            {
                // The density title doubles as obj182's accessible name and obj183's visible text,
                // from one lookup.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.density.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // Both density targets update together, or neither does, depending on the
                    // single mask test.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj182, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj183, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.density.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3042390186(global::System.Int32 phase)
            {
                // Density description text for obj184.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.density.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj184, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.height.sliderAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2631209439(global::System.Int32 phase)
            {
                // Height follows the same split as spacing: the slider name goes to obj185 and the
                // input name to obj186.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.height.sliderAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj185, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.height.inputAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_298605544(global::System.Int32 phase)
            {
                // Accessible name for the height input, obj186.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.height.inputAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj186, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.height.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3900643621(global::System.Int32 phase)
            {
                // Visible height title for obj187.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.height.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj187, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.bar.height.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_693232155(global::System.Int32 phase)
            {
                // Height description text for obj188.
                var result = global::Jaltatec_App.Localization.L.T("settings.bar.height.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj188, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.themeSurface.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1970980036(global::System.Int32 phase)
            {
                // Section heading for the theme and surface settings, written to obj189.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.themeSurface.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj189, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.material.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_568269092(global::System.Int32 phase)
            {
                // The material title is shared by obj190's accessible name and obj191's visible
                // text.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.material.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj190, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj191, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.material.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_547082044(global::System.Int32 phase)
            {
                // Material description for obj192.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.material.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj192, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.theme.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_449740166(global::System.Int32 phase)
            {
                // The theme title is shared by obj193's accessible name and obj194's visible text.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.theme.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj193, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj194, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.theme.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2763483162(global::System.Int32 phase)
            {
                // Theme description for obj195.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.theme.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj195, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.previewHint'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2276338738(global::System.Int32 phase)
            {
                // Preview hint text for obj196.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.previewHint");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj196, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.appearance.previewMenu'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_51496072(global::System.Int32 phase)
            {
                // Preview menu text for obj197.
                var result = global::Jaltatec_App.Localization.L.T("settings.appearance.previewMenu");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj197, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.reset.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_4169916521(global::System.Int32 phase)
            {
                // Reset section heading for obj198.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.reset.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj198, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.reset.button'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_973969382(global::System.Int32 phase)
            {
                // The visible caption of the reset button, obj199. Its accessible name is written
                // by the next method from a different key.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.reset.button");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj199, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.reset.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_4289896940(global::System.Int32 phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.general.reset.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // obj199 takes its accessible name from the reset title here, while its
                    // Content comes from the reset button key in
                    // Invoke_Jaltatec_App_Localization_L_M_T_973969382. The name a screen reader
                    // speaks can therefore differ from the visible caption. obj200 shows the same
                    // title text.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj199, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj200, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.reset.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3851763828(global::System.Int32 phase)
            {
                // Reset description text for obj201.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.reset.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj201, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.privacy.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_658989570(global::System.Int32 phase)
            {
                // Privacy section heading for obj202.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.privacy.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj202, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.privacy.usage.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2678295026(global::System.Int32 phase)
            {
                // The usage title is shared by obj203's accessible name and obj204's visible text.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.privacy.usage.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj203, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj204, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.privacy.usage.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3630734710(global::System.Int32 phase)
            {
                // Usage description text for obj205.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.privacy.usage.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj205, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.privacy.usage.link'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_246896568(global::System.Int32 phase)
            {
                // Link caption set as obj206's Content through the ContentControl setter.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.privacy.usage.link");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj206, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.startup.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1856619401(global::System.Int32 phase)
            {
                // Startup section heading for obj207.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.startup.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj207, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.startup.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_707015574(global::System.Int32 phase)
            {
                // The startup title is shared by obj208's accessible name and obj209's visible
                // text.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.startup.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj208, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj209, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.startup.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1714629702(global::System.Int32 phase)
            {
                // Startup description text for obj210.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.startup.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj210, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.language.section'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2227994734(global::System.Int32 phase)
            {
                // Language section heading for obj211.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.language.section");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj211, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.language.restartHint'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2811562463(global::System.Int32 phase)
            {
                // The restart hint is the Message of an InfoBar, obj212. It is the only InfoBar
                // setter in this class.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.language.restartHint");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_InfoBar_Message(obj212, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.language.restart'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_2893631338(global::System.Int32 phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.general.language.restart");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // The restart action caption becomes obj213's Content.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj213, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.language.title'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_857222595(global::System.Int32 phase)
            {
                // The language title is shared by obj214's accessible name and obj215's visible
                // text.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.language.title");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj214, (global::System.String)result, null);
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj215, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.general.language.description'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3760793729(global::System.Int32 phase)
            {
                // Language description text for obj216.
                var result = global::Jaltatec_App.Localization.L.T("settings.general.language.description");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj216, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.sidebar.categoriesAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_759684990(global::System.Int32 phase)
            {
                // Accessible name for the sidebar category list, obj219.
                var result = global::Jaltatec_App.Localization.L.T("settings.sidebar.categoriesAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj219, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.sidebar.autoSave'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_1495263989(global::System.Int32 phase)
            {
                // Auto-save notice text for obj221.
                var result = global::Jaltatec_App.Localization.L.T("settings.sidebar.autoSave");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj221, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.sidebar.noMatching'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_513591101(global::System.Int32 phase)
            {
                // Text shown by obj222 under the noMatching key.
                var result = global::Jaltatec_App.Localization.L.T("settings.sidebar.noMatching");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj222, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.sidebar.searchPlaceholder'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_630021962(global::System.Int32 phase)
            {
                // The same obj228 search box gets its placeholder here and its accessible name
                // below, each from its own key.
                var result = global::Jaltatec_App.Localization.L.T("settings.sidebar.searchPlaceholder");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    // Only the placeholder is set here; obj228's accessible name comes from a
                    // separate search key in Invoke_Jaltatec_App_Localization_L_M_T_3640732014.
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(obj228, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.sidebar.searchAutomation'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3640732014(global::System.Int32 phase)
            {
                // The second of obj228's two string properties, under the same 0x80000001 mask.
                var result = global::Jaltatec_App.Localization.L.T("settings.sidebar.searchAutomation");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj228, (global::System.String)result, null);
                }
            }

            // Update methods based on the original expression : '{l:L.T 'settings.windowTitle'}'
            private void Invoke_Jaltatec_App_Localization_L_M_T_3305957695(global::System.Int32 phase)
            {
                // The window title key goes to a TextBlock, obj229, not to a Window property.
                var result = global::Jaltatec_App.Localization.L.T("settings.windowTitle");
                if ((phase & (global::System.Int32.MinValue + 1)) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj229, (global::System.String)result, null);
                }
            }

            /// <summary>
            /// Runs the invokers waiting in PendingFunctionBindings, passing each the phase, and
            /// leaves an empty table behind for the next round.
            /// </summary>
            private void CompleteUpdate(global::System.Int32 phase)
            {
                // The local holds the current table, so the loop still sees it after the field is
                // replaced.
                global::System.Collections.Generic.Dictionary<global::System.String, InvokeFunctionDelegate> bindingTable = PendingFunctionBindings;
                // The field is replaced before the loop. An invoker that queues an entry while
                // running adds it to the fresh table, not the one being enumerated; changing a
                // Dictionary during foreach throws InvalidOperationException. Entries queued this
                // way wait for a later CompleteUpdate.
                PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<global::System.String, InvokeFunctionDelegate>();

                // Entries run in Dictionary enumeration order, which this code does not set. No
                // invoker should depend on another having run first.
                foreach (var keyValuePair in bindingTable)
                {
                    // Every delegate gets the same phase and applies its own mask. For example,
                    // phase 0x40000000 lets the count-driven methods write but makes the plain L.T
                    // methods skip their writes.
                    keyValuePair.Value(phase);
                }
            }
        }
    }
}
#pragma warning restore CA1823,CS0169,CS0414,CS0612,CS0618,CS1591,CS8308
