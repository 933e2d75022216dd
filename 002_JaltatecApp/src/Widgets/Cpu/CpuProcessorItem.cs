/*
 * Holds one logical core's usage for data binding. Update clamps the reading to 0–100. Only when
 * the result differs from the stored value does it recompute the two star column widths and raise
 * PropertyChanged for Percent and each property derived from it. The fill brush is tracked
 * separately, by reference, so a new brush raises a notification even when the percentage is
 * unchanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;

namespace Jaltatec_App.Widgets.Cpu;

/// <summary>
/// One logical core as presented in the CPU popover.
///
/// The usage widths are applied through two star columns (UsedWidth/FreeWidth),
/// and the fill brush is only re-notified when a different brush instance arrives.
/// </summary>
public sealed class CpuProcessorItem : INotifyPropertyChanged
{
    private readonly int number;

    public CpuProcessorItem(int number)
    {
        this.number = number;
        UsedWidth = new GridLength(0, GridUnitType.Star);
        // Starts at 0 used and 100 free, which matches Percent 0, so a first Update(0) leaves the
        // widths correct without notifying.
        FreeWidth = new GridLength(100, GridUnitType.Star);
    }

    public string Name => $"CPU {number}";
    public string PercentText => $"{Percent:0}%";

    public string Label => Name + " · " + PercentText;
    public string AccessibleName => Name + ": " + PercentText;

    public double Percent { get; private set; }

    public GridLength UsedWidth { get; private set; }
    public GridLength FreeWidth { get; private set; }
    public Brush? FillBrush { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Update(int percent, Brush fillBrush)
    {
        var clamped = Math.Clamp(percent, 0, 100);
        if (Percent != clamped)
        {
            Percent = clamped;
            // Example: 130 clamps to 100, giving 100* used and 0* free; 37 gives 37* used and 63*
            // free.
            UsedWidth = new GridLength(clamped, GridUnitType.Star);
            FreeWidth = new GridLength(100 - clamped, GridUnitType.Star);
            Notify(nameof(Percent));
            Notify(nameof(PercentText));
            Notify(nameof(Label));
            Notify(nameof(AccessibleName));
            Notify(nameof(UsedWidth));
            Notify(nameof(FreeWidth));
        }

        UpdateBrush(fillBrush);
    }

    internal void UpdateBrush(Brush fillBrush)
    {
        // Compared by reference, so a distinct brush instance that looks the same still notifies.
        if (ReferenceEquals(FillBrush, fillBrush))
        {
            return;
        }

        FillBrush = fillBrush;
        Notify(nameof(FillBrush));
    }

    private void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
