#pragma warning disable CS0108
#pragma warning disable CS0649
#pragma warning disable CS0169
#pragma warning disable CS1591
#pragma warning disable CS8669
#pragma warning disable CS9113

namespace Jaltatec_App
{
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.Jaltatec_AppVtableClasses.Jaltatec_App_Widgets_NetworkTraffic_NetworkTrafficBarItem_NetworkTrafficBarItem_obj1_BindingsWinRTTypeDetails))]
    public sealed partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.Jaltatec_AppVtableClasses.Jaltatec_App_Widgets_NetworkTraffic_NetworkTrafficBarItem_NetworkTrafficBarItem_obj1_BindingsWinRTTypeDetails))]
        private partial class SettingsWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsWindow_Bindings
        {
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    default:
                    {
                        // No default action
                    }
                    break;
                    case 45:
                    {
                        this.obj45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                    case 46:
                    {
                        this.obj46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 49:
                    {
                        this.obj49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 50:
                    {
                        this.obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 51:
                    {
                        this.obj51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 52:
                    {
                        this.obj52 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 53:
                    {
                        this.obj53 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 54:
                    {
                        this.obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 55:
                    {
                        this.obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 56:
                    {
                        this.obj56 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 57:
                    {
                        this.obj57 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 58:
                    {
                        this.obj58 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    }
                    break;
                    case 59:
                    {
                        this.obj59 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 60:
                    {
                        this.obj60 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_60(obj60);
                    }
                    break;
                    case 61:
                    {
                        this.obj61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 62:
                    {
                        this.obj62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 63:
                    {
                        this.obj63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_63(obj63);
                    }
                    break;
                    case 64:
                    {
                        this.obj64 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 65:
                    {
                        this.obj65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 66:
                    {
                        this.obj66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_66(obj66);
                    }
                    break;
                    case 67:
                    {
                        this.obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 68:
                    {
                        this.obj68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 69:
                    {
                        this.obj69 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 70:
                    {
                        this.obj70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 71:
                    {
                        this.obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 72:
                    {
                        this.obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 73:
                    {
                        this.obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 74:
                    {
                        this.obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 75:
                    {
                        this.obj75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 76:
                    {
                        this.obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 77:
                    {
                        this.obj77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 80:
                    {
                        this.obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 81:
                    {
                        this.obj81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 82:
                    {
                        this.obj82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 83:
                    {
                        this.obj83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 85:
                    {
                        this.obj85 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                    case 86:
                    {
                        this.obj86 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 87:
                    {
                        this.obj87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 88:
                    {
                        this.obj88 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 89:
                    {
                        this.obj89 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 92:
                    {
                        this.obj92 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 96:
                    {
                        this.obj96 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 97:
                    {
                        this.obj97 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 98:
                    {
                        this.obj98 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    }
                    break;
                    case 99:
                    {
                        this.obj99 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 100:
                    {
                        this.obj100 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 101:
                    {
                        this.obj101 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_101(obj101);
                    }
                    break;
                    case 102:
                    {
                        this.obj102 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 103:
                    {
                        this.obj103 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 104:
                    {
                        this.obj104 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 105:
                    {
                        this.obj105 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 106:
                    {
                        this.obj106 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    }
                    break;
                    case 114:
                    {
                        this.obj114 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 115:
                    {
                        this.obj115 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_115(obj115);
                    }
                    break;
                    case 116:
                    {
                        this.obj116 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 117:
                    {
                        this.obj117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 118:
                    {
                        this.obj118 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 119:
                    {
                        this.obj119 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_119(obj119);
                    }
                    break;
                    case 120:
                    {
                        this.obj120 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 121:
                    {
                        this.obj121 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 122:
                    {
                        this.obj122 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_122(obj122);
                    }
                    break;
                    case 123:
                    {
                        this.obj123 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 124:
                    {
                        this.obj124 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 125:
                    {
                        this.obj125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        this.bindingsTracking.RegisterTwoWayListener_125(obj125);
                    }
                    break;
                    case 126:
                    {
                        this.obj126 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_126(obj126);
                    }
                    break;
                    case 127:
                    {
                        this.obj127 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 128:
                    {
                        this.obj128 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 129:
                    {
                        this.obj129 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 130:
                    {
                        this.obj130 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 131:
                    {
                        this.obj131 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_131(obj131);
                    }
                    break;
                    case 132:
                    {
                        this.obj132 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 133:
                    {
                        this.obj133 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 134:
                    {
                        this.obj134 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_134(obj134);
                    }
                    break;
                    case 135:
                    {
                        this.obj135 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 136:
                    {
                        this.obj136 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 137:
                    {
                        this.obj137 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_137(obj137);
                    }
                    break;
                    case 138:
                    {
                        this.obj138 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 139:
                    {
                        this.obj139 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 143:
                    {
                        this.obj143 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 145:
                    {
                        this.obj145 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 146:
                    {
                        this.obj146 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    }
                    break;
                    case 149:
                    {
                        this.obj149 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>(target);
                    }
                    break;
                    case 150:
                    {
                        this.obj150 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 151:
                    {
                        this.obj151 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                    case 152:
                    {
                        this.obj152 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 153:
                    {
                        this.obj153 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 154:
                    {
                        this.obj154 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    }
                    break;
                    case 155:
                    {
                        this.obj155 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    }
                    break;
                    case 156:
                    {
                        this.obj156 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsRepeater>(target);
                    }
                    break;
                    case 157:
                    {
                        this.obj157 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 158:
                    {
                        this.obj158 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 159:
                    {
                        this.obj159 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 160:
                    {
                        this.obj160 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_160(obj160);
                    }
                    break;
                    case 161:
                    {
                        this.obj161 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.SelectorBar>(target);
                    }
                    break;
                    case 162:
                    {
                        this.obj162 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 163:
                    {
                        this.obj163 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 164:
                    {
                        this.obj164 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 165:
                    {
                        this.obj165 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 166:
                    {
                        this.obj166 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 167:
                    {
                        this.obj167 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 168:
                    {
                        this.obj168 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>(target);
                    }
                    break;
                    case 169:
                    {
                        this.obj169 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.SelectorBarItem>(target);
                    }
                    break;
                    case 170:
                    {
                        this.obj170 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 171:
                    {
                        this.obj171 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 172:
                    {
                        this.obj172 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 173:
                    {
                        this.obj173 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 174:
                    {
                        this.obj174 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 175:
                    {
                        this.obj175 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 176:
                    {
                        this.obj176 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 177:
                    {
                        this.obj177 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 178:
                    {
                        this.obj178 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        this.bindingsTracking.RegisterTwoWayListener_178(obj178);
                    }
                    break;
                    case 179:
                    {
                        this.obj179 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_179(obj179);
                    }
                    break;
                    case 180:
                    {
                        this.obj180 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 181:
                    {
                        this.obj181 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 182:
                    {
                        this.obj182 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_182(obj182);
                    }
                    break;
                    case 183:
                    {
                        this.obj183 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 184:
                    {
                        this.obj184 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 185:
                    {
                        this.obj185 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                        this.bindingsTracking.RegisterTwoWayListener_185(obj185);
                    }
                    break;
                    case 186:
                    {
                        this.obj186 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_186(obj186);
                    }
                    break;
                    case 187:
                    {
                        this.obj187 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 188:
                    {
                        this.obj188 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 189:
                    {
                        this.obj189 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 190:
                    {
                        this.obj190 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_190(obj190);
                    }
                    break;
                    case 191:
                    {
                        this.obj191 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 192:
                    {
                        this.obj192 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 193:
                    {
                        this.obj193 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_193(obj193);
                    }
                    break;
                    case 194:
                    {
                        this.obj194 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 195:
                    {
                        this.obj195 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 196:
                    {
                        this.obj196 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 197:
                    {
                        this.obj197 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 198:
                    {
                        this.obj198 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 199:
                    {
                        this.obj199 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 200:
                    {
                        this.obj200 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 201:
                    {
                        this.obj201 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 202:
                    {
                        this.obj202 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 203:
                    {
                        this.obj203 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_203(obj203);
                    }
                    break;
                    case 204:
                    {
                        this.obj204 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 205:
                    {
                        this.obj205 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 206:
                    {
                        this.obj206 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    }
                    break;
                    case 207:
                    {
                        this.obj207 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 208:
                    {
                        this.obj208 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_208(obj208);
                    }
                    break;
                    case 209:
                    {
                        this.obj209 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 210:
                    {
                        this.obj210 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 211:
                    {
                        this.obj211 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 212:
                    {
                        this.obj212 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                    }
                    break;
                    case 213:
                    {
                        this.obj213 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    }
                    break;
                    case 214:
                    {
                        this.obj214 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_214(obj214);
                    }
                    break;
                    case 215:
                    {
                        this.obj215 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 216:
                    {
                        this.obj216 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 217:
                    {
                        this.obj217 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 218:
                    {
                        this.obj218 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 219:
                    {
                        this.obj219 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                        this.bindingsTracking.RegisterTwoWayListener_219(obj219);
                    }
                    break;
                    case 221:
                    {
                        this.obj221 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 222:
                    {
                        this.obj222 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 228:
                    {
                        this.obj228 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    }
                    break;
                    case 229:
                    {
                        this.obj229 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    }
                    break;
                    case 47:
                    case 48:
                    case 78:
                    case 79:
                    case 84:
                    case 90:
                    case 91:
                    case 93:
                    case 94:
                    case 95:
                    case 107:
                    case 108:
                    case 109:
                    case 110:
                    case 111:
                    case 112:
                    case 113:
                    case 140:
                    case 141:
                    case 142:
                    case 144:
                    case 147:
                    case 148:
                    case 220:
                    case 223:
                    case 224:
                    case 225:
                    case 226:
                    case 227:
                    break;
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }
            public void Initialize()
            {
                if (!this.initialized)
                {
                    Update();
                }
            }
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }
            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
            public bool SetDataRoot(object newDataRoot)
            {
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Jaltatec_App.SettingsWindow>(newDataRoot);
                    return true;
                }
                return false;
            }
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                Initialize();
            }
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                Initialize();
            }
            private bool TryGet_ViewModel_SaveError(out string val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.SaveError;
                    return true;
                }
                val = default(string);
                return false;
            }
            private bool TryGet_ViewModel(out global::Jaltatec.Core.Settings.SettingsViewModel val)
            {
                global::Jaltatec_App.SettingsWindow _TryGet__result_out_4;
                if (TryGet_(out _TryGet__result_out_4) && _TryGet__result_out_4 != null)
                {
                    val = _TryGet__result_out_4.ViewModel;
                    return true;
                }
                val = default(global::Jaltatec.Core.Settings.SettingsViewModel);
                return false;
            }
            private bool TryGet_(out global::Jaltatec_App.SettingsWindow val)
            {
                val = this.dataRoot;
                return true;
            }
            private bool TryGet_ViewModel_SelectedCategory(out global::Jaltatec.Core.Settings.SettingsCategory val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.SelectedCategory;
                    return true;
                }
                val = default(global::Jaltatec.Core.Settings.SettingsCategory);
                return false;
            }
            private bool TryGet_ViewModel_AppVersion(out string val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.AppVersion;
                    return true;
                }
                val = default(string);
                return false;
            }
            private bool TryGet_ViewModel_DisplayMode(out global::Jaltatec.Core.Settings.SettingsOption val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.DisplayMode;
                    return true;
                }
                val = default(global::Jaltatec.Core.Settings.SettingsOption);
                return false;
            }
            private bool TryGet_ViewModel_Displays_Count(out int val)
            {
                global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.SettingsToggleItem> _TryGet_ViewModel_Displays_result_out_4;
                if (TryGet_ViewModel_Displays(out _TryGet_ViewModel_Displays_result_out_4) && _TryGet_ViewModel_Displays_result_out_4 != null)
                {
                    val = _TryGet_ViewModel_Displays_result_out_4.Count;
                    return true;
                }
                val = default(int);
                return false;
            }
            private bool TryGet_ViewModel_Displays(out global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.SettingsToggleItem> val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.Displays;
                    return true;
                }
                val = default(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.SettingsToggleItem>);
                return false;
            }
            private bool TryGet_ViewModel_WidgetsGuideDismissed(out bool val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.WidgetsGuideDismissed;
                    return true;
                }
                val = default(bool);
                return false;
            }
            private bool TryGet_ViewModel_AddedWidgetCount(out int val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.AddedWidgetCount;
                    return true;
                }
                val = default(int);
                return false;
            }
            private bool TryGet_ViewModel_HasUnavailableHubWidgets(out bool val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.HasUnavailableHubWidgets;
                    return true;
                }
                val = default(bool);
                return false;
            }
            private bool TryGet_ViewModel_HubItems_Count(out int val)
            {
                global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetHubItem> _TryGet_ViewModel_HubItems_result_out_4;
                if (TryGet_ViewModel_HubItems(out _TryGet_ViewModel_HubItems_result_out_4) && _TryGet_ViewModel_HubItems_result_out_4 != null)
                {
                    val = _TryGet_ViewModel_HubItems_result_out_4.Count;
                    return true;
                }
                val = default(int);
                return false;
            }
            private bool TryGet_ViewModel_HubItems(out global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetHubItem> val)
            {
                global::Jaltatec.Core.Settings.SettingsViewModel _TryGet_ViewModel_result_out_3;
                if (TryGet_ViewModel(out _TryGet_ViewModel_result_out_3) && _TryGet_ViewModel_result_out_3 != null)
                {
                    val = _TryGet_ViewModel_result_out_3.HubItems;
                    return true;
                }
                val = default(global::System.Collections.ObjectModel.ObservableCollection<global::Jaltatec.Core.Settings.WidgetHubItem>);
                return false;
            }
        }
    }
}
