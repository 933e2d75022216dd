using System;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;


namespace Jaltatec_App.Widgets;


/// <summary>
/// Контракт WinUI-представления часов: время и настройки оформления
/// передаются через UpdateClock.
/// </summary>
internal interface IClockWidgetView
{
    /// <summary>
    /// The time comes from the caller rather than being read inside the view.
    /// </summary>
    void UpdateClock( DateTime now, AppearanceSettings appearance );
}


/// <summary>Контракт представления, которое применяет настройки виджетов.</summary>
internal interface IConfigurableWidgetView
{
    void ApplyOptions( WidgetSettings widgets );
}


/// <summary>
/// Необязательный контракт WinUI-содержимого, которое закрывает собственный
/// всплывающий UI. Виджет только вызывает событие CloseRequested.
/// </summary>
internal interface IClosablePopoverView
{
    /// <summary>
    /// The content raises this when its own popup UI should close.
    /// </summary>
    event Action? CloseRequested;
}
