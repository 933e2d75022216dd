/*
 * Connects the XAML elements of SettingsWindow's item templates to their data objects.
 * SettingsWindow_obj9_Bindings stores a widget hub template's elements through Connect and takes a
 * WidgetHubItem as its data root. It writes Id, Name, Summary, IsAvailable, CategoryName,
 * IsPackage and IsAdded into tags, texts, automation names, enablement, visibility and an icon.
 * Values computed by SettingsWindow helpers or L.T are queued by key and run together in
 * CompleteUpdate. A nested tracking object holds the binding object weakly and listens to the
 * item's PropertyChanged, so later IsAdded changes reach the add and remove buttons.
 * SettingsWindow_obj21_Bindings handles WidgetHubCategory items on a ToggleButton root, and
 * another tracking helper forwards ToggleSwitch.IsOn changes to its binding object.
 */
using Jaltatec_App.Localization;
using Jaltatec_App.SettingsPages;
using Jaltatec_App.SettingsPages.WidgetViewers;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Telemetry;
using Jaltatec.Core;
using Jaltatec.Views.Hub;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Navigation;
using Jaltatec_App.Icons;
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
namespace Jaltatec_App
{
    partial class SettingsWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class SettingsWindow_obj4_Bindings
        {
            private partial class SettingsWindow_obj4_BindingsTracking
            {
                /// <summary>
                /// Subscribes to IsOn changes on the given ToggleSwitch so each toggle is handed to
                /// the binding object's UpdateTwoWay_5_IsOn; the callback does nothing when
                /// TryGetBindingObject returns null.
                /// </summary>
                public void RegisterTwoWayListener_5(global::Microsoft.UI.Xaml.Controls.ToggleSwitch sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty, (sender, prop) =>
                    {
                        var bindingObject = TryGetBindingObject();
                        if (bindingObject != null)
                        {
                            bindingObject.UpdateTwoWay_5_IsOn();
                        }
                    });
                }
            }
            private delegate void InvokeFunctionDelegate(int phase);
        }

        /// <summary>
        /// Binds one WidgetHubItem template instance. Connect stores the elements, SetDataRoot or
        /// ProcessBindings supplies the item, and Update_ writes each bound property while queuing
        /// computed values into PendingFunctionBindings, so CompleteUpdate applies each one once
        /// per pass. Each step is filtered by a phase bitmask: bit 0 for the first container phase,
        /// NOT_PHASED for full updates, DATA_CHANGED for property change notifications.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CA2020:Prevent from BindingFailures", "CA2020:Prevent behavior change", Justification = "Cast is redundant.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private class SettingsWindow_obj9_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, ISettingsWindow_Bindings
        {
            /// <summary>
            /// Signature of a queued binding function; it receives the phase bitmask of the pass
            /// that runs it and checks it again before writing.
            /// </summary>
            private delegate void InvokeFunctionDelegate(int phase);
            /// <summary>
            /// Keeps the PropertyChanged subscription on the current WidgetHubItem while referring
            /// to its binding object only through a weak reference, so the item's event does not
            /// keep the template bindings alive.
            /// </summary>
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CsWinRT", "CsWinRT1028:Class is not marked partial", Justification = "Required for GeneratedBindableCustomProperty interfaces")]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            private class SettingsWindow_obj9_BindingsTracking
            {
                /// <summary>
                /// Set to null once the target is found collected; after that every lookup returns
                /// null at once.
                /// </summary>
                private global::System.WeakReference<SettingsWindow_obj9_Bindings> weakRefToBindingObj;
                public SettingsWindow_obj9_BindingsTracking(SettingsWindow_obj9_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<SettingsWindow_obj9_Bindings>(obj);
                }
                public global::Jaltatec_App.SettingsWindow.SettingsWindow_obj9_Bindings TryGetBindingObject()
                {
                    global::Jaltatec_App.SettingsWindow.SettingsWindow_obj9_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            // Cleared before ReleaseAllListeners because that call goes back
                            // through UpdateChildListeners_ into this method; with the reference
                            // already null it returns at once instead of recursing again.
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                /// <summary>
                /// Detaching is done by passing null to UpdateChildListeners_, which unsubscribes
                /// from the current dataRoot but leaves dataRoot itself set.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                /// <summary>
                /// Handles PropertyChanged from the tracked WidgetHubItem. A null or empty property
                /// name means any property may have changed, so IsAdded is reread; only IsAdded is
                /// handled by name, and other names are ignored. Either way CompleteUpdate then
                /// runs whatever functions were queued, with DATA_CHANGED as the phase.
                /// </summary>
                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::Jaltatec_App.SettingsWindow.SettingsWindow_obj9_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        string propName = e.PropertyName;
                        // The sender is cast with as, so a sender of another type leaves
                        // source_obj null and nothing is read, but CompleteUpdate still runs.
                        global::Jaltatec.Core.Settings.WidgetHubItem source_obj = (sender as global::Jaltatec.Core.Settings.WidgetHubItem);
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (source_obj != null)
                            {
                                bindingObject.Update_IsAdded((global::System.Boolean) source_obj.IsAdded, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                            case "IsAdded":
                                {
                                    if(source_obj != null)
                                    {
                                        bindingObject.Update_IsAdded((global::System.Boolean) source_obj.IsAdded, DATA_CHANGED);
                                    }
                                }
                                break;
                            default:
                                break;
                            }
                        }
                        // Example: IsAdded becomes true; Update_IsAdded queues CollapsedIf and
                        // VisibleIf for IsAdded, whose masks include DATA_CHANGED, so obj11 gets
                        // CollapsedIf(true) and obj12 gets VisibleIf(true). Text and label
                        // bindings stay untouched here because their masks lack DATA_CHANGED.
                        bindingObject.CompleteUpdate(DATA_CHANGED);
                    }
                }

                /// <summary>
                /// Moves the PropertyChanged subscription from the current dataRoot to obj.
                /// Unsubscribing first means a repeated call with the same item does not stack
                /// handlers. Passing null only unsubscribes, and nothing happens at all when the
                /// binding object is gone.
                /// </summary>
                public void UpdateChildListeners_(global::Jaltatec.Core.Settings.WidgetHubItem obj)
                {
                    global::Jaltatec_App.SettingsWindow.SettingsWindow_obj9_Bindings bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        if (bindingObject.dataRoot != null)
                        {
                            // Removing this handler from the old child
                            ((global::System.ComponentModel.INotifyPropertyChanged) bindingObject.dataRoot).PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            // dataRoot is written here too, so every Update_ pass also makes obj
                            // the binding's data root, even when the item came from
                            // ProcessBindings rather than SetDataRoot.
                            bindingObject.dataRoot = obj;
                            // Adding listener to new child
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
            /// <summary>
            /// The WidgetHubItem currently shown; the TryGet_ helpers read from it, and it keeps
            /// its previous value when a null item arrives.
            /// </summary>
            private global::Jaltatec.Core.Settings.WidgetHubItem dataRoot;
            private bool initialized = false;
            /// <summary>
            /// NOT_PHASED is bit 31 (int.MinValue) and marks a full Update; DATA_CHANGED is bit 30
            /// and marks a change notification. Container phase n arrives as 1 &lt;&lt; n, so phase
            /// 0 is 1 and never collides with either flag.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// Makes the DataContextChanged detachment in ProcessBindings happen only on its first
            /// phase-0 call.
            /// </summary>
            private bool removedDataContextHandler = false;
            /// <summary>
            /// The root Border is held only weakly, so each use reads Target and checks it for null
            /// first.
            /// </summary>
            private global::System.WeakReference obj9;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj10;
            private global::Microsoft.UI.Xaml.Controls.Button obj11;
            private global::Microsoft.UI.Xaml.Controls.Button obj12;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj13;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj14;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj15;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj16;
            private global::Microsoft.UI.Xaml.Controls.Border obj17;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj18;
            private global::Jaltatec_App.Icons.HugeIcon obj19;
            // DataTemplate bindings
            private SettingsWindow_obj9_BindingsTracking bindingsTracking;
            /// <summary>
            /// Computed bindings waiting to run, keyed by name, so a function queued twice in one
            /// pass runs once. Example: in a full Update, Update_Name queues HubAddLabel and
            /// Update_ queues it again; the key is reused and CompleteUpdate calls it a single
            /// time.
            /// </summary>
            private Dictionary<string,InvokeFunctionDelegate> PendingFunctionBindings = new Dictionary<string,InvokeFunctionDelegate>();
            public SettingsWindow_obj9_Bindings()
            {
                bindingsTracking = new SettingsWindow_obj9_BindingsTracking(this);
            }
            /// <summary>
            /// Stores each element handed over by its connection id, 9 through 19; unknown ids are
            /// ignored, and an element of the wrong type for a known id makes its cast throw
            /// InvalidCastException.
            /// </summary>
            public void Connect(int connectionId, global::System.Object target)
            {
            switch(connectionId)
            {
                case 9:
                obj9 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Border) target);
                break;
                case 10:
                obj10 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 11:
                obj11 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                break;
                case 12:
                obj12 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                break;
                case 13:
                obj13 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 14:
                obj14 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 15:
                obj15 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 16:
                obj16 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 17:
                obj17 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                break;
                case 18:
                obj18 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                break;
                case 19:
                obj19 = (global::Jaltatec_App.Icons.HugeIcon)target;
                break;
                default:
                break;
            }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // No element here needs a nested connector, so null is returned for every id.
                return null; 
            }

            /// <summary>
            /// A non-null new data context becomes the data root and triggers a full Update; a null
            /// one changes nothing, because SetDataRoot returns false.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            /// <summary>
            /// Reports no pending work for any phase.
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                return false;
            }
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CsWinRT", "CsWinRT1028:Class is not marked partial", Justification = "Required for implementing x:DataType template interfaces.")]
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // Returns the nextPhase set by the overload below, which leaves it at -1 in every
                // case.
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CsWinRT", "CsWinRT1028:Class is not marked partial", Justification = "Required for implementing x:DataType template interfaces.")]
            public void ResetTemplate()
            {
                Recycle();
            }
            /// <summary>
            /// Phase-driven path for list containers. Phase 0 adopts item as the data root,
            /// detaches DataContextChangedHandler from the root Border once, and marks the bindings
            /// initialized; every phase then runs Update_ with 1 &lt;&lt; phase. Example: phase 0
            /// gives 1, which passes every mask; phase 2 gives 4, which matches no mask here, so
            /// only the listener moves to the item and no element is written.
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch (phase)
                {
                    case 0:
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // Reset the binding function if the DataContext changes
                        var con9 = obj9.Target as global::Microsoft.UI.Xaml.Controls.Border;
                        if (con9 != null)
                        {
                            ((global::Microsoft.UI.Xaml.Controls.Border)con9).DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                    break;
                    default:
                    break;
                }
                // Casts item with CsWinRT's As rather than reusing dataRoot, so later phases bind
                // whatever item the container passes in.
                Update_(global::WinRT.CastExtensions.As<global::Jaltatec.Core.Settings.WidgetHubItem>(item), (1 << (int)phase));
            }
            /// <summary>
            /// Only releases the change listener; dataRoot and the element references are kept.
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }
            /// <summary>
            /// Runs a full Update only when no update has run since construction or since
            /// StopTracking.
            /// </summary>
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            /// <summary>
            /// NOT_PHASED is part of every mask in this class, so a full Update refreshes every
            /// property and queues every computed binding.
            /// </summary>
            public void Update()
            {
                Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            /// <summary>
            /// Stops reacting to item changes; clearing initialized makes the next Initialize
            /// perform a full Update.
            /// </summary>
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                // No element loads on demand, so every id is rejected with ArgumentException.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Detaches from the old item before switching roots. Given null, it keeps the old root
            /// and returns false so callers can skip the refresh; otherwise the value is converted
            /// with CsWinRT's As.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Jaltatec.Core.Settings.WidgetHubItem>(newDataRoot);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Each TryGet_ accessor reads one property of dataRoot and returns false when there is
            /// no data root; the Invoke functions then return early and the element keeps its
            /// current value.
            /// </summary>
            private bool TryGet_IsAdded(out global::System.Boolean val)
            {
                global::Jaltatec.Core.Settings.WidgetHubItem obj;
                if (TryGet_(out obj) && obj != null)
                {
                    val = (global::System.Boolean) obj.IsAdded;
                    return true;
                }
                else
                {
                    val = default(global::System.Boolean);
                    return false;
                }
            }
            /// <summary>
            /// Always succeeds; a null root shows up as a null val, which the property accessors
            /// check.
            /// </summary>
            private bool TryGet_(out global::Jaltatec.Core.Settings.WidgetHubItem val)
            {
                val = this?.dataRoot;
                return true;
            }
            private bool TryGet_Name(out global::System.String val)
            {
                global::Jaltatec.Core.Settings.WidgetHubItem obj;
                if (TryGet_(out obj) && obj != null)
                {
                    val = (global::System.String) obj.Name;
                    return true;
                }
                else
                {
                    val = default(global::System.String);
                    return false;
                }
            }
            private bool TryGet_IsPackage(out global::System.Boolean val)
            {
                global::Jaltatec.Core.Settings.WidgetHubItem obj;
                if (TryGet_(out obj) && obj != null)
                {
                    val = (global::System.Boolean) obj.IsPackage;
                    return true;
                }
                else
                {
                    val = default(global::System.Boolean);
                    return false;
                }
            }
            private bool TryGet_Id(out global::System.String val)
            {
                global::Jaltatec.Core.Settings.WidgetHubItem obj;
                if (TryGet_(out obj) && obj != null)
                {
                    val = (global::System.String) obj.Id;
                    return true;
                }
                else
                {
                    val = default(global::System.String);
                    return false;
                }
            }

            /// <summary>
            /// Sets obj11's Visibility from SettingsWindow.CollapsedIf(IsAdded). Its mask includes
            /// DATA_CHANGED, so it also follows live IsAdded changes from the tracking handler.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312(int phase)
            {
                global::System.Boolean arg_0;
                if(!TryGet_IsAdded(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.CollapsedIf(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj11, result);
                }
            }
            /// <summary>
            /// Builds obj11's automation name from Name through HubAddLabel, only on phase 0 or
            /// full updates.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947(int phase)
            {
                global::System.String arg_0;
                if(!TryGet_Name(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.HubAddLabel(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj11, result, null);
                }
            }
            /// <summary>
            /// Sets obj12's Visibility from VisibleIf on the same IsAdded value, and like the
            /// CollapsedIf binding it also responds to DATA_CHANGED.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312(int phase)
            {
                global::System.Boolean arg_0;
                if(!TryGet_IsAdded(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.VisibleIf(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj12, result);
                }
            }
            /// <summary>
            /// The localized tooltip does not depend on the item, so this still sets obj12's
            /// tooltip when dataRoot is null.
            /// </summary>
            private void Invoke_Jaltatec_App_Localization_L_M_T_1431861560(int phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.removeTooltip");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj12, result, null);
                }
            }
            /// <summary>
            /// Builds obj12's automation name from Name through HubRemoveLabel, only on phase 0 or
            /// full updates.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947(int phase)
            {
                global::System.String arg_0;
                if(!TryGet_Name(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.HubRemoveLabel(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj12, result, null);
                }
            }
            /// <summary>
            /// Localized text for obj13, written whether or not there is a data root.
            /// </summary>
            private void Invoke_Jaltatec_App_Localization_L_M_T_3953688943(int phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.added");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj13, result, null);
                }
            }
            /// <summary>
            /// Localized text for obj14, written whether or not there is a data root.
            /// </summary>
            private void Invoke_Jaltatec_App_Localization_L_M_T_321044184(int phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.add");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj14, result, null);
                }
            }
            /// <summary>
            /// Sets obj17's Visibility from IsPackage. Unlike the IsAdded bindings it ignores
            /// DATA_CHANGED, so it changes only on phase 0 or full updates.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306(int phase)
            {
                global::System.Boolean arg_0;
                if(!TryGet_IsPackage(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.VisibleIf(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj17, result);
                }
            }
            /// <summary>
            /// Localized text for obj18, independent of the item.
            /// </summary>
            private void Invoke_Jaltatec_App_Localization_L_M_T_4167170678(int phase)
            {
                var result = global::Jaltatec_App.Localization.L.T("settings.widgets.hub.packageBadge");
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj18, result, null);
                }
            }
            /// <summary>
            /// Sets obj19's icon from GetWidGetIcon(Id); skipped when there is no data root.
            /// </summary>
            private void Invoke_Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521(int phase)
            {
                global::System.String arg_0;
                if(!TryGet_Id(out arg_0)) { return; }
                var result = global::Jaltatec_App.SettingsWindow.GetWidGetIcon(arg_0);
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Jaltatec_App_Icons_HugeIcon_Icon(obj19, result, null);
                }
            }

            /// <summary>
            /// Runs every queued function with the given phase. The queue is swapped for a new
            /// dictionary before the loop, so functions queued while running land in the fresh one
            /// instead of changing the dictionary being enumerated, which would throw. Those later
            /// entries wait for the next CompleteUpdate.
            /// </summary>
            private void CompleteUpdate(int phase)
            {
                // Get pending functions, create new container for any functions that might be added by them subsequently

                var pendingFunctionSnapshot = PendingFunctionBindings;
                PendingFunctionBindings = new Dictionary<string,InvokeFunctionDelegate>();
                foreach (var pendingFunction in pendingFunctionSnapshot.Values)
                {
                    pendingFunction(phase);
                }
            }
            /// <summary>
            /// Main update pass. It first moves the change listener to obj, then, if obj is not
            /// null, passes each property whose mask matches phase to its Update_ method. Every
            /// computed binding allowed by phase is queued whether or not obj is null, and
            /// CompleteUpdate runs them; with a null obj only the localized strings are written,
            /// since the others fail their TryGet_ check.
            /// </summary>
            private void Update_(global::Jaltatec.Core.Settings.WidgetHubItem obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Id(obj.Id, phase);
                        Update_Name(obj.Name, phase);
                        Update_Summary(obj.Summary, phase);
                        Update_IsAvailable(obj.IsAvailable, phase);
                    }
                    // IsAdded is the only property also refreshed on DATA_CHANGED, matching the
                    // single property name the tracking handler reacts to.
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_IsAdded(obj.IsAdded, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_CategoryName(obj.CategoryName, phase);
                        Update_IsPackage(obj.IsPackage, phase);
                    }
                }
                Update_Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312(phase);
                Update_Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947(phase);
                Update_Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312(phase);
                Update_Jaltatec_App_Localization_L_M_T_1431861560(phase);
                Update_Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947(phase);
                Update_Jaltatec_App_Localization_L_M_T_3953688943(phase);
                Update_Jaltatec_App_Localization_L_M_T_321044184(phase);
                Update_Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306(phase);
                Update_Jaltatec_App_Localization_L_M_T_4167170678(phase);
                Update_Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521(phase);
                CompleteUpdate(phase);
            }
            /// <summary>
            /// A non-null Id queues the icon function. On phase 0 or full updates the Id, null
            /// included, is also written as Tag on the root Border (only while it is still alive),
            /// obj11 and obj12.
            /// </summary>
            private void Update_Id(string obj, int phase)
            {
                if(obj != null)
                {
                    Update_Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521(phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Binding target: Microsoft.UI.Xaml.Controls.Button
                    if (obj9.Target as global::Microsoft.UI.Xaml.Controls.Border != null)
                    {
                        global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj9.Target as global::Microsoft.UI.Xaml.Controls.Border, obj, null);
                    }
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj11, obj, null);
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj12, obj, null);
                }
            }
            /// <summary>
            /// A non-null Name queues the add and remove labels. On phase 0 or full updates Name,
            /// null included, also becomes the root Border's automation name and obj16's text.
            /// </summary>
            private void Update_Name(string obj, int phase)
            {
                if(obj != null)
                {
                    Update_Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947(phase);
                    Update_Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947(phase);
                }
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Binding target: Microsoft.UI.Xaml.Automation.AutomationProperties
                    if (obj9.Target as global::Microsoft.UI.Xaml.Controls.Border != null)
                    {
                        global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(obj9.Target as global::Microsoft.UI.Xaml.Controls.Border, obj, null);
                    }
                    // Binding target: Microsoft.UI.Xaml.Controls.TextBlock
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj16, obj, null);
                }
            }
            /// <summary>
            /// Writes Summary into obj10 on phase 0 or full updates, null included.
            /// </summary>
            private void Update_Summary(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Binding target: Microsoft.UI.Xaml.Controls.TextBlock
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj10, obj, null);
                }
            }
            /// <summary>
            /// Writes IsAvailable into obj11's IsEnabled on phase 0 or full updates.
            /// </summary>
            private void Update_IsAvailable(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Binding target: Microsoft.UI.Xaml.Controls.Control
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj11, obj);
                }
            }
            /// <summary>
            /// IsAdded is not written directly; this only queues the two visibility functions,
            /// which reread IsAdded from dataRoot when they run.
            /// </summary>
            private void Update_IsAdded(bool obj, int phase)
            {
                Update_Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312(phase);
                Update_Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312(phase);
            }
            /// <summary>
            /// Each Update_ method for a computed binding only registers its Invoke function under
            /// a fixed key when the phase matches; nothing is written until CompleteUpdate. Only
            /// this one and VisibleIf for IsAdded accept DATA_CHANGED.
            /// </summary>
            private void Update_Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312"] = Invoke_Jaltatec_App_SettingsWindow_M_CollapsedIf_2226829312;
                }
            }
            private void Update_Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947"] = Invoke_Jaltatec_App_SettingsWindow_M_HubAddLabel_2328219947;
                }
            }
            private void Update_Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312"] = Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_2226829312;
                }
            }
            private void Update_Jaltatec_App_Localization_L_M_T_1431861560(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_1431861560"] = Invoke_Jaltatec_App_Localization_L_M_T_1431861560;
                }
            }
            private void Update_Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947"] = Invoke_Jaltatec_App_SettingsWindow_M_HubRemoveLabel_2328219947;
                }
            }
            private void Update_Jaltatec_App_Localization_L_M_T_3953688943(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_3953688943"] = Invoke_Jaltatec_App_Localization_L_M_T_3953688943;
                }
            }
            private void Update_Jaltatec_App_Localization_L_M_T_321044184(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_321044184"] = Invoke_Jaltatec_App_Localization_L_M_T_321044184;
                }
            }
            /// <summary>
            /// Writes CategoryName into obj15 on phase 0 or full updates, null included.
            /// </summary>
            private void Update_CategoryName(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // Binding target: Microsoft.UI.Xaml.Controls.TextBlock
                    global::Jaltatec_App.SettingsWindow.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj15, obj, null);
                }
            }
            /// <summary>
            /// IsPackage is not written directly; this queues obj17's visibility function, which
            /// rereads IsPackage when it runs.
            /// </summary>
            private void Update_IsPackage(bool obj, int phase)
            {
                Update_Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306(phase);
            }
            private void Update_Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306"] = Invoke_Jaltatec_App_SettingsWindow_M_VisibleIf_3148014306;
                }
            }
            private void Update_Jaltatec_App_Localization_L_M_T_4167170678(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_Localization_L_M_T_4167170678"] = Invoke_Jaltatec_App_Localization_L_M_T_4167170678;
                }
            }
            /// <summary>
            /// Queues the icon function on phase 0 or full updates; Update_Id and Update_ may both
            /// queue it, and the shared key keeps it to one call.
            /// </summary>
            private void Update_Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521(int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    PendingFunctionBindings["Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521"] = Invoke_Jaltatec_App_SettingsWindow_M_GetWidGetIcon_287061521;
                }
            }
        }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CA2020:Prevent from BindingFailures", "CA2020:Prevent behavior change", Justification = "Cast is redundant.")]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private partial class SettingsWindow_obj21_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, ISettingsWindow_Bindings
        {
            /// <summary>
            /// Binds a WidgetHubCategory item to a template whose root is a ToggleButton. Data
            /// root, phase and initialization handling follow the widget item bindings above, but
            /// with one connected element and no queued functions.
            /// </summary>
            private global::Jaltatec.Core.Settings.WidgetHubCategory dataRoot;
            private bool initialized = false;
            /// <summary>
            /// Same flag values as in SettingsWindow_obj9_Bindings: bit 31 for full updates, bit 30
            /// for change notifications.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            /// <summary>
            /// The ToggleButton root is held only weakly and checked for null through Target before
            /// use.
            /// </summary>
            private global::System.WeakReference obj21;
            // DataTemplate bindings
            private SettingsWindow_obj21_BindingsTracking bindingsTracking;
            public SettingsWindow_obj21_Bindings()
            {
                bindingsTracking = new SettingsWindow_obj21_BindingsTracking(this);
            }
            /// <summary>
            /// Only connection id 21 is recognized; any other id is ignored.
            /// </summary>
            public void Connect(int connectionId, global::System.Object target)
            {
            switch(connectionId)
            {
                case 21:
                obj21 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton) target);
                break;
                default:
                break;
            }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null; 
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }
            public bool ProcessBinding(uint phase)
            {
                return false;
            }
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CsWinRT", "CsWinRT1028:Class is not marked partial", Justification = "Required for implementing x:DataType template interfaces.")]
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CsWinRT", "CsWinRT1028:Class is not marked partial", Justification = "Required for implementing x:DataType template interfaces.")]
            public void ResetTemplate()
            {
                Recycle();
            }
            /// <summary>
            /// Phase 0 adopts item as the root, detaches DataContextChangedHandler from the
            /// ToggleButton once and marks the bindings initialized; each phase then runs Update_
            /// with 1 &lt;&lt; phase.
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch (phase)
                {
                    case 0:
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        // Reset the binding function if the DataContext changes
                        var con21 = obj21.Target as global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton;
                        if (con21 != null)
                        {
                            ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)con21).DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                    break;
                    default:
                    break;
                }
                Update_(global::WinRT.CastExtensions.As<global::Jaltatec.Core.Settings.WidgetHubCategory>(item), (1 << (int)phase));
            }
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            public void Update()
            {
                Update_(this.dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Releases the current listener first, then keeps the old root and returns false for
            /// null, or converts the value with CsWinRT's As.
            /// </summary>
            public bool SetDataRoot(global::System.Object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Jaltatec.Core.Settings.WidgetHubCategory>(newDataRoot);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Moves the change listener to obj. Label and IsSelected are refreshed on DATA_CHANGED
            /// as well as on phase 0 and full updates, and Id only on phase 0 and full updates.
            /// Unlike the widget item pass, there is no CompleteUpdate step.
            /// </summary>
            private void Update_(global::Jaltatec.Core.Settings.WidgetHubCategory obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Label(obj.Label, phase);
                        Update_IsSelected(obj.IsSelected, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Id(obj.Id, phase);
                    }
                }
            }
        }
    }
}
