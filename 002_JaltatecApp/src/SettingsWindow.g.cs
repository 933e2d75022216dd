#pragma warning disable 0114 // new keyword hiding
#pragma warning disable 0108 // new keyword hiding
#pragma warning disable 0169 // CS0169: The field '...' is never used
#pragma warning disable 9113 // CS9113: Parameter '...' is unread

namespace Jaltatec_App
{
    public sealed partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class SettingsWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsWindow_Bindings
        {
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj98;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj101;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj106;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj115;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj119;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj122;
            private global::Microsoft.UI.Xaml.Controls.Slider obj125;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj126;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj131;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj134;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj137;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj149;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj154;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj156;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj160;
            
            private SettingsWindow_obj1_BindingsTracking bindingsTracking;
            
            private global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings;
            
            private void Update_Jaltatec_App_Localization_L_M_T_1784178891(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1784178891"] = Invoke_Jaltatec_App_Localization_L_M_T_1784178891;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3305183023(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3305183023"] = Invoke_Jaltatec_App_Localization_L_M_T_3305183023;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_520359097(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_520359097"] = Invoke_Jaltatec_App_Localization_L_M_T_520359097;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2337582241(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2337582241"] = Invoke_Jaltatec_App_Localization_L_M_T_2337582241;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1401553312(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1401553312"] = Invoke_Jaltatec_App_Localization_L_M_T_1401553312;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_690796022(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_690796022"] = Invoke_Jaltatec_App_Localization_L_M_T_690796022;
                }
            }
            
            private void Update_ViewModel_DisplayMode(global::Jaltatec.Core.Settings.SettingsOption obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_DisplayMode(obj);
                if (obj != null)
                {
                    this.Update_M_AllDisplaysHintVisibility_3466479286(phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj101, obj, null);
                }
            }
            
            private void Update_M_AllDisplaysHintVisibility_3466479286(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["M_AllDisplaysHintVisibility_3466479286"] = Invoke_M_AllDisplaysHintVisibility_3466479286;
                }
            }
            
            private void Update_ViewModel_Displays(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.SettingsToggleItem> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Displays(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.Update_ViewModel_Displays_Count(obj.Count, phase);
                    }
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj98, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2167771366(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2167771366"] = Invoke_Jaltatec_App_Localization_L_M_T_2167771366;
                }
            }
            
            private void Update_ViewModel_Displays_Count(int obj, int phase)
            {
                this.Update_M_EmptyCountVisibility_937007026(phase);
            }
            
            private void Update_M_EmptyCountVisibility_937007026(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["M_EmptyCountVisibility_937007026"] = Invoke_M_EmptyCountVisibility_937007026;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2962973912(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2962973912"] = Invoke_Jaltatec_App_Localization_L_M_T_2962973912;
                }
            }
            
            private void Update_ViewModel_DisplayModeOptions(global::System.Collections.Generic.IReadOnlyList<global::Jaltatec.Core.Settings.SettingsOption> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj101, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_474220861(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_474220861"] = Invoke_Jaltatec_App_Localization_L_M_T_474220861;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_474220861"] = Invoke_Jaltatec_App_Localization_L_M_T_474220861;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1618083659(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1618083659"] = Invoke_Jaltatec_App_Localization_L_M_T_1618083659;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_431250280(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_431250280"] = Invoke_Jaltatec_App_Localization_L_M_T_431250280;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4265889897(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4265889897"] = Invoke_Jaltatec_App_Localization_L_M_T_4265889897;
                }
            }
            
            private void Update_ViewModel_NotificationSources(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.NotificationSourceItem> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj106, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2459761195(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2459761195"] = Invoke_Jaltatec_App_Localization_L_M_T_2459761195;
                }
            }
            
            private void Update_ViewModel_NotificationsSound(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj115, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2453007628(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2453007628"] = Invoke_Jaltatec_App_Localization_L_M_T_2453007628;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2453007628"] = Invoke_Jaltatec_App_Localization_L_M_T_2453007628;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2658618020(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2658618020"] = Invoke_Jaltatec_App_Localization_L_M_T_2658618020;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3322845704(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3322845704"] = Invoke_Jaltatec_App_Localization_L_M_T_3322845704;
                }
            }
            
            private void Update_ViewModel_NotificationPositionOptions(global::System.Collections.Generic.IReadOnlyList<global::Jaltatec.Core.Settings.SettingsOption> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj119, obj, null);
                }
            }
            
            private void Update_ViewModel_NotificationPosition(global::Jaltatec.Core.Settings.SettingsOption obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_NotificationPosition(obj);
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(obj119, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3516335074(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3516335074"] = Invoke_Jaltatec_App_Localization_L_M_T_3516335074;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3516335074"] = Invoke_Jaltatec_App_Localization_L_M_T_3516335074;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1451683266(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1451683266"] = Invoke_Jaltatec_App_Localization_L_M_T_1451683266;
                }
            }
            
            private void Update_ViewModel_NotificationMaxVisible(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(obj122, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1573588716(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1573588716"] = Invoke_Jaltatec_App_Localization_L_M_T_1573588716;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_9393983(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_9393983"] = Invoke_Jaltatec_App_Localization_L_M_T_9393983;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_803723781(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_803723781"] = Invoke_Jaltatec_App_Localization_L_M_T_803723781;
                }
            }
            
            private void Update_ViewModel_NotificationDurationSeconds(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_RangeBase_Value(obj125, obj);
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(obj126, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4017263153(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4017263153"] = Invoke_Jaltatec_App_Localization_L_M_T_4017263153;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4234888384(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4234888384"] = Invoke_Jaltatec_App_Localization_L_M_T_4234888384;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3890691469(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3890691469"] = Invoke_Jaltatec_App_Localization_L_M_T_3890691469;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1082424811(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1082424811"] = Invoke_Jaltatec_App_Localization_L_M_T_1082424811;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2417301169(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2417301169"] = Invoke_Jaltatec_App_Localization_L_M_T_2417301169;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3398315850(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3398315850"] = Invoke_Jaltatec_App_Localization_L_M_T_3398315850;
                }
            }
            
            private void Update_ViewModel_NotificationsAllowHighPriority(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj131, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3973293602(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3973293602"] = Invoke_Jaltatec_App_Localization_L_M_T_3973293602;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3973293602"] = Invoke_Jaltatec_App_Localization_L_M_T_3973293602;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1210735270(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1210735270"] = Invoke_Jaltatec_App_Localization_L_M_T_1210735270;
                }
            }
            
            private void Update_ViewModel_NotificationsDoNotDisturb(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj134, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2807078663(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2807078663"] = Invoke_Jaltatec_App_Localization_L_M_T_2807078663;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2807078663"] = Invoke_Jaltatec_App_Localization_L_M_T_2807078663;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2430383597(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2430383597"] = Invoke_Jaltatec_App_Localization_L_M_T_2430383597;
                }
            }
            
            private void Update_ViewModel_NotificationsEnabled(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj137, obj);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_371384954(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_371384954"] = Invoke_Jaltatec_App_Localization_L_M_T_371384954;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_371384954"] = Invoke_Jaltatec_App_Localization_L_M_T_371384954;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1114355606(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1114355606"] = Invoke_Jaltatec_App_Localization_L_M_T_1114355606;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4097599818(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4097599818"] = Invoke_Jaltatec_App_Localization_L_M_T_4097599818;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4098669411(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4098669411"] = Invoke_Jaltatec_App_Localization_L_M_T_4098669411;
                }
            }
            
            private void Update_ViewModel_WidgetsGuideDismissed(bool obj, int phase)
            {
                this.Update_Jaltatec_App_SettingsWindow_M_CollapsedIf_2504303471(phase);
            }
            
            private void Update_Jaltatec_App_SettingsWindow_M_CollapsedIf_2504303471(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_CollapsedIf_2504303471"] = Invoke_Jaltatec_App_SettingsWindow_M_CollapsedIf_2504303471;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1005939369(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1005939369"] = Invoke_Jaltatec_App_Localization_L_M_T_1005939369;
                }
            }
            
            private void Update_ViewModel_WidgetAreaGroups(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetAreaGroup> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsRepeater_ItemsSource(obj149, obj, null);
                }
            }
            
            private void Update_ViewModel_AddedWidgetCount(int obj, int phase)
            {
                this.Update_M_NonEmptyCountVisibility_1159776336(phase);
                this.Update_M_EmptyCountVisibility_1159776336(phase);
                this.Update_M_TabLabel_2573404377(phase);
            }
            
            private void Update_M_NonEmptyCountVisibility_1159776336(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["M_NonEmptyCountVisibility_1159776336"] = Invoke_M_NonEmptyCountVisibility_1159776336;
                    PendingFunctionBindings["M_NonEmptyCountVisibility_1159776336"] = Invoke_M_NonEmptyCountVisibility_1159776336;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_204323829(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_204323829"] = Invoke_Jaltatec_App_Localization_L_M_T_204323829;
                }
            }
            
            private void Update_M_EmptyCountVisibility_1159776336(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["M_EmptyCountVisibility_1159776336"] = Invoke_M_EmptyCountVisibility_1159776336;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_749502504(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_749502504"] = Invoke_Jaltatec_App_Localization_L_M_T_749502504;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1246823668(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1246823668"] = Invoke_Jaltatec_App_Localization_L_M_T_1246823668;
                }
            }
            
            private void Update_ViewModel_HubCategories(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetHubCategory> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj154, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_2459366634(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_2459366634"] = Invoke_Jaltatec_App_Localization_L_M_T_2459366634;
                }
            }
            
            private void Update_ViewModel_HasUnavailableHubWidgets(bool obj, int phase)
            {
                this.Update_Jaltatec_App_SettingsWindow_M_VisibleIf_720401545(phase);
            }
            
            private void Update_Jaltatec_App_SettingsWindow_M_VisibleIf_720401545(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_VisibleIf_720401545"] = Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_720401545;
                }
            }
            
            private void Update_ViewModel_HubItems(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetHubItem> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_HubItems(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        this.Update_ViewModel_HubItems_Count(obj.Count, phase);
                    }
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsRepeater_ItemsSource(obj156, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1435677887(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1435677887"] = Invoke_Jaltatec_App_Localization_L_M_T_1435677887;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3890740174(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3890740174"] = Invoke_Jaltatec_App_Localization_L_M_T_3890740174;
                }
            }
            
            private void Update_ViewModel_HubItems_Count(int obj, int phase)
            {
                this.Update_M_EmptyCountVisibility_596637820(phase);
            }
            
            private void Update_M_EmptyCountVisibility_596637820(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["M_EmptyCountVisibility_596637820"] = Invoke_M_EmptyCountVisibility_596637820;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_111774449(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_111774449"] = Invoke_Jaltatec_App_Localization_L_M_T_111774449;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_4177735841(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4177735841"] = Invoke_Jaltatec_App_Localization_L_M_T_4177735841;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3542740446(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3542740446"] = Invoke_Jaltatec_App_Localization_L_M_T_3542740446;
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3542740446"] = Invoke_Jaltatec_App_Localization_L_M_T_3542740446;
                }
            }
            
            private void Update_ViewModel_HubSearchText(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(obj160, obj, null);
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1628630351(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1628630351"] = Invoke_Jaltatec_App_Localization_L_M_T_1628630351;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_3537018558(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3537018558"] = Invoke_Jaltatec_App_Localization_L_M_T_3537018558;
                }
            }
            
            private void Update_Jaltatec_App_Localization_L_M_T_1498310382(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1498310382"] = Invoke_Jaltatec_App_Localization_L_M_T_1498310382;
                }
            }
        }
    }
}
