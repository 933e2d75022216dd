#pragma warning disable 1591

namespace Jaltatec_App
{
    public sealed partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
    private partial class SettingsWindow_obj224_Bindings :
        global::Microsoft.UI.Xaml.IDataTemplateExtension,
        global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
        global::Microsoft.UI.Xaml.Markup.IComponentConnector,
        global::Jaltatec_App.SettingsWindow.ISettingsWindow_Bindings
    {
            ///<summary>
            /// SettingsWindow_obj224_Bindings
            ///</summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        global::Microsoft.UI.Xaml.Controls.Grid element1443 = this.obj224.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element1443 != null)
                        {
                            element1443.DataContextChanged -= DataContextChangedHandler;
                        }
                    }

                    initialized = true;
                }
                Update_((global::Jaltatec.Core.Settings.SettingsCategory) item, 1 << (int)phase);
            }
            
            ///<summary>
            /// Recycle
            ///</summary>
            public void Recycle()
            {
            }

            ///<summary>
            /// SettingsWindow_obj224_Bindings
            ///</summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            ///<summary>
            /// Update
            ///</summary>
            public void Update()
            {
                this.Update_(dataRoot,  NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            ///<summary>
            /// SettingsWindow_obj224_Bindings
            ///</summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = (global::Jaltatec.Core.Settings.SettingsCategory) newDataRoot;
                    return true;
                }
                return false;
            }
            
            // Update_ methods
            private void Update_(global::Jaltatec.Core.Settings.SettingsCategory obj, int phase)
            {
                if(obj != null)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Description(obj.Description, phase); 
                        Update_Id(obj.Id, phase); 
                        Update_Title(obj.Title, phase); 
                        Update_Icon(obj.Icon, phase); 
                    } 
                }
            }

            private void Update_Description(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (this.obj224.Target as global::Microsoft.UI.Xaml.Controls.Grid != null) SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj224.Target as global::Microsoft.UI.Xaml.Controls.Grid, obj, null);
                }
            }
            private void Update_Id(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(this.obj225, obj, null);
                }
            }
            private void Update_Title(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj226, obj, null);
                }
            }
            private void Update_Icon(string obj, int phase)
            {
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    SettingsWindow.XamlBindingSetters.Set_Jaltatec_App_Icons_HugeIcon_Icon(this.obj227, obj, null);
                }
            }
    }

    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.Jaltatec_AppVtableClasses.Jaltatec_App_Widgets_NetworkTraffic_NetworkTrafficBarItem_NetworkTrafficBarItem_obj1_BindingsWinRTTypeDetails))]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    private partial class SettingsWindow_obj1_Bindings :
        global::Microsoft.UI.Xaml.Markup.IComponentConnector,
        global::Jaltatec_App.SettingsWindow.ISettingsWindow_Bindings
    {
            private global::Jaltatec_App.SettingsWindow dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (int)-2147483648;
            private const int DATA_CHANGED = (int)1073741824;
            private global::Microsoft.UI.Xaml.Controls.Border obj45;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj46;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj49;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj50;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj51;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj52;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj53;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj54;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj55;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj56;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj57;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj58;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj59;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj60;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj61;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj62;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj63;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj64;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj65;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj66;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj68;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj69;
            private global::Microsoft.UI.Xaml.Controls.Button obj70;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj71;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj72;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj73;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj74;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj75;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj76;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj77;
            private global::Microsoft.UI.Xaml.Controls.Button obj80;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj81;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj82;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj83;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj85;
            private global::Microsoft.UI.Xaml.Controls.Button obj86;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj87;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj88;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj89;
            private global::Microsoft.UI.Xaml.Controls.Button obj92;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj96;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj97;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj98;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj99;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj100;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj101;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj102;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj103;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj104;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj105;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj106;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj114;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj115;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj116;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj117;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj118;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj119;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj120;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj121;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj122;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj123;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj124;
            private global::Microsoft.UI.Xaml.Controls.Slider obj125;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj126;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj127;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj128;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj129;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj130;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj131;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj132;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj133;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj134;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj135;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj136;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj137;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj138;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj139;
            private global::Microsoft.UI.Xaml.Controls.Button obj143;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj145;
            private global::Microsoft.UI.Xaml.Controls.Grid obj146;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj149;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj150;
            private global::Microsoft.UI.Xaml.Controls.Border obj151;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj152;
            private global::Microsoft.UI.Xaml.Controls.Button obj153;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj154;
            private global::Microsoft.UI.Xaml.Controls.Border obj155;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj156;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj157;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj158;
            private global::Microsoft.UI.Xaml.Controls.Button obj159;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj160;
            private global::Microsoft.UI.Xaml.Controls.SelectorBar obj161;
            private global::Microsoft.UI.Xaml.Controls.Button obj162;
            private global::Microsoft.UI.Xaml.Controls.Button obj163;
            private global::Microsoft.UI.Xaml.Controls.Button obj164;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj165;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj166;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj167;
            private global::Microsoft.UI.Xaml.Controls.SelectorBarItem obj168;
            private global::Microsoft.UI.Xaml.Controls.SelectorBarItem obj169;
            private global::Microsoft.UI.Xaml.Controls.Button obj170;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj171;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj172;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj173;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj174;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj175;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj176;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj177;
            private global::Microsoft.UI.Xaml.Controls.Slider obj178;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj179;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj180;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj181;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj182;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj183;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj184;
            private global::Microsoft.UI.Xaml.Controls.Slider obj185;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj186;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj187;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj188;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj189;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj190;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj191;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj192;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj193;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj194;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj195;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj196;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj197;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj198;
            private global::Microsoft.UI.Xaml.Controls.Button obj199;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj200;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj201;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj202;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj203;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj204;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj205;
            private global::Microsoft.UI.Xaml.Controls.HyperlinkButton obj206;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj207;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj208;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj209;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj210;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj211;
            private global::Microsoft.UI.Xaml.Controls.InfoBar obj212;
            private global::Microsoft.UI.Xaml.Controls.Button obj213;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj214;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj215;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj216;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj217;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj218;
            private global::Microsoft.UI.Xaml.Controls.ListView obj219;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj221;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj222;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj228;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj229;

            private System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();
            private SettingsWindow_obj1_BindingsTracking bindingsTracking;
            public SettingsWindow_obj1_Bindings()
            {
                this.bindingsTracking = new SettingsWindow_obj1_BindingsTracking(this);
            }
    }
    }
}

#pragma warning restore 1591
