/*
 * Builds the WinUI pieces that popover panes are assembled from: styled icon and action buttons, a
 * header grid, section labels, hoverable list rows, empty-state panels, sparkline charts and a
 * drag-scrollable horizontal strip. Each factory creates and returns a new element, so callers own
 * and place it. Styles are looked up by key through Style, and brushes come from
 * NativeBarItem.ResolveBrush. Row relies on IsInsideButton so that a tap on a nested button or
 * text box does not also fire the row's action. HorizontalStrip keeps its drag state in locals
 * captured by its own handlers, so each strip tracks its drag on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaltatec_App.Icons;
using Jaltatec_App.Themes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.Text;

namespace Jaltatec_App.Widgets.Common;

// Building blocks for the popover's native panes: the header with back button,
// icon-only tool buttons, labelled action buttons, list rows, sparklines, empty
// states, and a mouse drag-scroll strip. Styling keys come from the application
// resources so every pane stays themed alike.
internal static class PopoverKit
{
    /// <summary>
    /// Yields null when the key is missing or the resource is not a Style. Callers assign the
    /// result directly, so a missing key leaves the element without an explicit style rather than
    /// throwing.
    /// </summary>
    public static Style? Style(string key)
    {
        return Application.Current.Resources.TryGetValue(key, out object? value) ? value as Style : null;
    }

    /// <param name="fill">Sets the button on a tile background.</param>
    /// <param name="quiet">Draws the glyph in the secondary text colour.</param>
    /// <param name="hugeIcon">Uses the full-size icon button (same as small: false).</param>
    /// <param name="iconSize">Another name for size.</param>
    public static Button IconButton(string icon, string label, Action onClick, bool small = true, double size = 12, bool fill = false, bool quiet = false, bool hugeIcon = false, double? iconSize = null)
    {
        // hugeIcon overrides small, so the small style is used only when small is true and
        // hugeIcon is false. iconSize wins over size when given: size 12 with iconSize 16 draws a
        // 16-point glyph.
        var button = new Button
        {
            Style = Style(small && !hugeIcon ? "JaltatecPopoverSmallIconButtonStyle" : "JaltatecPopoverIconButtonStyle"),
            Content = new HugeIcon { Icon = icon, FontSize = iconSize ?? size },
            VerticalAlignment = VerticalAlignment.Center
        };
        if (fill)
        {
            // Both fill and quiet resolve their brush with ElementTheme.Default, not a
            // caller-supplied theme.
            button.Background = NativeBarItem.ResolveBrush(ElementTheme.Default, "JaltatecPopoverTileBackgroundBrush");
        }
        if (quiet)
        {
            button.Foreground = NativeBarItem.ResolveBrush(ElementTheme.Default, "JaltatecTextSecondaryBrush");
        }
        // The label serves as both the automation name and the tooltip, so an icon-only button
        // still has readable text.
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        PointerCursor.SetIsEnabled(button, true);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <param name="fill">False keeps the button at its own width instead of stretching it.</param>
    /// <param name="accent">Another name for primary.</param>
    public static Button ActionButton(string label, Action onClick, bool primary = false, bool fill = true, bool accent = false)
    {
        // Either primary or accent selects the primary style. Pass fill false to left-align the
        // button at its natural width.
        var button = new Button
        {
            Style = Style(primary || accent ? "JaltatecPopoverPrimaryButtonStyle" : "JaltatecPopoverActionButtonStyle"),
            Content = label,
            HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left
        };
        PointerCursor.SetIsEnabled(button, true);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Lays out three columns: a leading auto column holding either the back button or the icon, a
    /// star column for the titles, and an auto column for the trailing elements.
    /// </summary>
    public static Grid Header(
        ElementTheme theme,
        string icon,
        string title,
        string? subtitle,
        Action? back,
        string? backLabel,
        params FrameworkElement[] trailing)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        int column = 0;

        // When back is given it replaces the icon, and icon is ignored. The back button uses the
        // full-size style (small: false) with a 14-point glyph. Its label falls back to "Back".
        if (back != null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button backButton = IconButton("ArrowLeft01Icon", backLabel ?? "Back", back, small: false, size: 14);
            // The leading element never gets Grid.SetColumn, so it stays in the default column 0.
            grid.Children.Add(backButton);
            column++;
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var glyph = new HugeIcon
            {
                Icon = icon,
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = NativeBarItem.ResolveBrush(theme, "JaltatecTextPrimaryBrush")
            };
            grid.Children.Add(glyph);
            column++;
        }

        // The star column takes all remaining width, which pushes the trailing actions to the
        // right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var titles = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(NativeBarItem.Text(title, fontSize: 14, weight: FontWeights.SemiBold));
        // A null or empty subtitle skips the second line entirely.
        if (!string.IsNullOrEmpty(subtitle))
        {
            titles.Children.Add(NativeBarItem.Text(subtitle, "JaltatecPopoverLabel", fontSize: 11.5));
        }
        // Post-increment places the titles in column 1 and leaves column at 2 for the actions
        // panel.
        Grid.SetColumn(titles, column++);
        grid.Children.Add(titles);

        // The actions panel and its auto column are added even when trailing is empty.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        foreach (FrameworkElement element in trailing)
        {
            actions.Children.Add(element);
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(actions, column);
        grid.Children.Add(actions);

        return grid;
    }

    public static TextBlock Section(string text)
    {
        var label = NativeBarItem.Text(text, "JaltatecPopoverSubheader");
        // The margin indents the label 4 on the left, right and top, with none below.
        label.Margin = new Thickness(4, 4, 4, 0);
        return label;
    }

    // A card-like list row that highlights on hover; clicking the row body fires
    // onTap (buttons inside the row keep their own handlers).
    public static Border Row(FrameworkElement content, Action? onTap = null)
    {
        var row = new Border
        {
            Style = Style("JaltatecPopoverListRow"),
            Padding = new Thickness(8, 7, 6, 7),
            Child = content
        };
        // Hover highlighting applies to every row, but the hand cursor and tap handling apply only
        // when onTap is given.
        PopoverRowHover.SetIsEnabled(row, true);
        if (onTap != null)
        {
            PointerCursor.SetIsEnabled(row, true);
            row.Tapped += (_, args) =>
            {
                // Ignore taps that landed on a button inside the row.
                if (IsInsideButton(args.OriginalSource as DependencyObject, row))
                    return;
                onTap();
            };
        }
        return row;
    }

    /// <summary>
    /// Stacks a large tertiary-coloured icon, a title and a centred, wrapping hint, padded 20 above
    /// and 22 below.
    /// </summary>
    public static StackPanel Empty(ElementTheme theme, string icon, string title, string hint)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 20, 0, 22)
        };
        panel.Children.Add(new HugeIcon
        {
            Icon = icon,
            FontSize = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(theme, "JaltatecTextTertiaryBrush")
        });
        var t = NativeBarItem.Text(title, "JaltatecPopoverHeader");
        t.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(t);
        var h = NativeBarItem.Text(hint, "JaltatecPopoverLabel");
        h.HorizontalAlignment = HorizontalAlignment.Center;
        h.TextAlignment = TextAlignment.Center;
        h.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(h);
        return panel;
    }

    // A small sparkline from a series of values, optionally filled below the line.
    public static FrameworkElement Chart(IReadOnlyList<double> values, double width, double height, Brush stroke, bool fill, double strokeThickness = 1.5)
    {
        var canvas = new Canvas { Width = width, Height = height };
        // With fewer than two values, an empty canvas of the requested size is returned. The x
        // formula divides by Count - 1, so it needs at least two points.
        if (values.Count < 2)
            return canvas;
        double min = values.Min();
        double max = values.Max();
        double range = max - min;
        // A flat series has zero range. The range becomes 1% of |max|, or 1 when the values are
        // all zero, which avoids dividing by zero. Every point then lands at y = height - 2, the
        // bottom of the plot.
        if (range <= 0)
            range = Math.Abs(max) > 0 ? Math.Abs(max) * 0.01 : 1;

        var points = new PointCollection();
        for (int i = 0; i < values.Count; i++)
        {
            double x = width * i / (values.Count - 1);
            // Values are mapped into a band inset 2 from the top and bottom. For example, width
            // 60, height 20 and values {0, 5, 10} give x = 0, 30, 60 and y = 18, 10, 2.
            double y = height - 2 - ((values[i] - min) / range * (height - 4));
            points.Add(new Point(x, y));
        }

        if (fill)
        {
            // The area copies the line points, then closes through the bottom-right and
            // bottom-left corners so the polygon covers the space under the line.
            var area = new PointCollection();
            foreach (Point p in points)
                area.Add(p);
            area.Add(new Point(width, height));
            area.Add(new Point(0, height));
            // The gradient reuses the stroke's colour when the stroke is a SolidColorBrush,
            // otherwise gray. It fades from alpha 70 at the top to fully transparent at the
            // bottom.
            Windows.UI.Color color = stroke is SolidColorBrush solid ? solid.Color : Colors.Gray;
            canvas.Children.Add(new Polygon
            {
                Points = area,
                Fill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Windows.UI.Color.FromArgb(70, color.R, color.G, color.B), Offset = 0 },
                        new GradientStop { Color = Windows.UI.Color.FromArgb(0, color.R, color.G, color.B), Offset = 1 }
                    }
                }
            });
        }

        // The line is added after the fill polygon, so it draws on top of it.
        canvas.Children.Add(new Polyline
        {
            Points = points,
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            StrokeLineJoin = PenLineJoin.Round
        });
        return canvas;
    }

    // A horizontal strip that scrolls with the wheel and drags with the mouse.
    public static ScrollViewer HorizontalStrip(UIElement content)
    {
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = content
        };

        // startX is null whenever no mouse press is being tracked. These locals are shared by the
        // handlers below.
        double? startX = null;
        double startOffset = 0;
        bool dragging = false;

        scroll.PointerWheelChanged += (_, args) =>
        {
            int delta = args.GetCurrentPoint(scroll).Properties.MouseWheelDelta;
            // The wheel delta is halved and subtracted, so a delta of 120 moves the offset 60 to
            // the left.
            scroll.ChangeView(scroll.HorizontalOffset - (delta * 0.5), null, null, disableAnimation: false);
            args.Handled = true;
        };

        // Registering with handledEventsToo set to true lets the strip see presses, moves and
        // releases even when child buttons have already handled them.
        scroll.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, args) =>
        {
            // Only mouse presses start tracking. Other pointer types leave startX unset, so the
            // move handler ignores them.
            if (args.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse)
                return;
            startX = args.GetCurrentPoint(scroll).Position.X;
            startOffset = scroll.HorizontalOffset;
            dragging = false;
        }), true);
        scroll.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, args) =>
        {
            if (startX == null || !args.GetCurrentPoint(scroll).Properties.IsLeftButtonPressed)
                return;
            double delta = args.GetCurrentPoint(scroll).Position.X - startX.Value;
            // The 4-pixel threshold lets ordinary clicks through. A drag starts only when the
            // content is wider than the viewport. Capturing the pointer keeps moves arriving after
            // it leaves the strip.
            if (!dragging && Math.Abs(delta) > 4 && scroll.ScrollableWidth > 0)
            {
                dragging = true;
                scroll.CapturePointer(args.Pointer);
            }
            if (dragging)
            {
                // The offset is computed from the position at press time: dragging 30 to the right
                // from offset 100 asks for offset 70.
                scroll.ChangeView(startOffset - delta, null, null, disableAnimation: true);
                args.Handled = true;
            }
        }), true);
        scroll.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((sender, args) =>
        {
            // The release is marked handled only after a real drag; a plain click leaves it
            // unhandled.
            if (dragging)
            {
                scroll.ReleasePointerCapture(args.Pointer);
                args.Handled = true;
            }
            startX = null;
            dragging = false;
        }), true);
        // Losing capture resets the state, so a later move without a new press does not resume the
        // drag.
        scroll.PointerCaptureLost += (_, _) => { startX = null; dragging = false; };

        return scroll;
    }

    // True when a tap originated on a button or text box inside the row.
    public static bool IsInsideButton(DependencyObject? source, DependencyObject stop)
    {
        // Walks parents from the tap source up to stop, excluding stop itself. A null source
        // returns false.
        DependencyObject? current = source;
        while (current != null && current != stop)
        {
            if (current is ButtonBase || current is TextBox)
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }
}
