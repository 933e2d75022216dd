/*
 * Builds one notification row: an icon circle, a text column with the title, an optional body, a
 * source and time caption and the action buttons, and a close button, all inside a border with
 * hover enabled. Behaviour comes from NotificationRowOptions. Tapping the row calls Activate
 * unless the tap started inside a button. The close button calls Close, and each action button
 * calls RunAction with its index. ShowTime turns on both the unread dot and the time in the
 * caption. CreateIcon, FormatTime and Divider are public and can be called without building a
 * whole row.
 */
using Windows.Foundation;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.Notifications;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Jaltatec_App.Notifications;

/// <summary>
/// Shared row for the notification shelf and its history sheet, so a notification reads the same in
/// both places.
/// </summary>
internal static class NotificationRow
{
    /// <summary>
    /// Width and height of the icon circle; CreateIcon halves it for the corner radius, so the
    /// border draws as a full circle.
    /// </summary>
    public const double IconSize = 34;

    public static Border Create( JaltatecNotification notification, NotificationRowOptions options )
    {
        // The icon and close columns size to their content and the text column takes the rest of
        // the width, so wrapping and trimming happen only in the text.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add( new ColumnDefinition { Width = GridLength.Auto } );
        grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
        grid.ColumnDefinitions.Add( new ColumnDefinition { Width = GridLength.Auto } );

        // The icon stays in column 0, the default, so it needs no Grid.SetColumn.
        var icon = CreateIcon( notification, options.Theme );
        grid.Children.Add( icon );

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn( text, 1 );
        text.Children.Add( CreateTitle( notification, options ) );

        // A null or empty body adds no element, so the stack spacing leaves no blank gap under the
        // title.
        if ( !string.IsNullOrEmpty( notification.Body ) )
        {
            var body = NativeBarItem.Text( notification.Body, "JaltatecPopoverLabel" );
            body.TextWrapping = TextWrapping.WrapWholeWords;
            body.TextTrimming = TextTrimming.CharacterEllipsis;
            // The body is capped at three lines with an ellipsis, so a long message cannot make
            // the row arbitrarily tall.
            body.MaxLines = 3;
            body.VerticalAlignment = VerticalAlignment.Top;
            text.Children.Add( body );
        }

        // BuildMeta returns null when it has nothing to show, and then no caption is added.
        var meta = BuildMeta( notification, options );

        if ( meta is not null )
            text.Children.Add( meta );

        // The button strip has its own top margin, so it is added only when there is at least one
        // action.
        if ( notification.Actions.Count > 0 )
            text.Children.Add( CreateButtons( notification, options ) );

        grid.Children.Add( text );

        var close = new Button
        {
            Style = (Style)Application.Current.Resources["JaltatecPopoverSmallIconButtonStyle"],
            VerticalAlignment = VerticalAlignment.Top,
            Content = new HugeIcon { Icon = "Cancel01Icon", FontSize = 12 }
        };
        AutomationProperties.SetName( close, options.CloseLabel );
        ToolTipService.SetToolTip( close, options.CloseLabel );
        close.Click += ( _, _ ) => options.Close();
        // Marking the tap handled keeps it from bubbling to the row's Tapped handler, which would
        // otherwise also call Activate.
        close.Tapped += ( _, args ) => args.Handled = true;
        Grid.SetColumn( close, 2 );
        grid.Children.Add( close );

        var row = new Border { Style = (Style)Application.Current.Resources["JaltatecPopoverListRow"] };
        row.Padding = new Thickness( 8, 8, 6, 8 );
        row.Child = grid;
        PopoverRowHover.SetIsEnabled( row, true );
        row.Tapped += ( _, args ) =>
        {
            // This is a second guard. The tap source is walked up to the row, and any ButtonBase
            // on the way cancels activation, even one whose tap was not marked handled.
            if ( IsInsideButton( args.OriginalSource as DependencyObject, row ) )
                return;

            options.Activate();
        };
        // Screen readers get the title alone, or "Title. Body" when a body exists.
        AutomationProperties.SetName( row, string.IsNullOrEmpty( notification.Body ) ? notification.Title : notification.Title + ". " + notification.Body );

        return row;
    }

    /// <summary>
    /// Title, with an accent dot before it while the notification is unread in the history list.
    /// </summary>
    static FrameworkElement CreateTitle( JaltatecNotification notification, NotificationRowOptions options )
    {
        var title = NativeBarItem.Text( notification.Title, "JaltatecPopoverHeader" );
        title.TextWrapping = TextWrapping.WrapWholeWords;
        title.MaxLines = 2;
        title.VerticalAlignment = VerticalAlignment.Top;

        // The dot appears only when ShowTime is on and the notification is unread; the shelf
        // passes ShowTime off and always gets the bare title.
        if ( !options.ShowTime || notification.Read )
            return title;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The 7×7 dot uses the accent brush resolved for the row's theme.
        row.Children.Add( new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = NativeBarItem.ResolveBrush( options.Theme, "JaltatecAccentBrush" )
        } );
        row.Children.Add( title );

        return row;
    }

    /// <summary>
    /// Source and time together, since both say where the notification came from. The history sheet shows
    /// the time; the shelf does not need it.
    /// </summary>
    static FrameworkElement? BuildMeta( JaltatecNotification notification, NotificationRowOptions options )
    {
        // Notifications from "jaltatec" use the localized name; others show SourceName as given.
        var source = notification.SourceId == "jaltatec" ? L.T( "notifications.sourceJaltatec" ) : notification.SourceName;
        // Example: ShowTime on, source "Mail", created today at 14:05 gives "Mail · 14:05" in a
        // culture with a 24-hour short time.
        var meta = options.ShowTime ? source + " · " + FormatTime( notification.CreatedAt ) : source;

        // With ShowTime on, the separator keeps meta from being blank, so null comes back only
        // when ShowTime is off and the source is null, empty or whitespace.
        if ( string.IsNullOrWhiteSpace( meta ) )
            return null;

        var label = NativeBarItem.Text( meta, "JaltatecPopoverCaption" );
        label.Margin = new Thickness( 0, 2, 0, 0 );

        return label;
    }

    static StackPanel CreateButtons( JaltatecNotification notification, NotificationRowOptions options )
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness( 0, 6, 0, 0 ) };

        for ( var i = 0; i < notification.Actions.Count; i++ )
        {
            var action = notification.Actions[i];
            // A for loop shares one variable across all iterations, so each click handler needs
            // its own copy of the index; otherwise every button would report the final value.
            var captured = i;
            // CanRun decides per action whether its button is enabled, and disabled buttons get a
            // tooltip saying the action is unavailable.
            var enabled = options.CanRun( action );
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["JaltatecPopoverActionButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = action.Label,
                IsEnabled = enabled
            };

            if ( !enabled )
                ToolTipService.SetToolTip( button, L.T( "notifications.actionUnavailable" ) );

            // A null label gives an empty automation name instead of passing null.
            AutomationProperties.SetName( button, action.Label ?? string.Empty );
            button.Click += ( _, _ ) => options.RunAction( captured );
            // The tap is handled here for the same reason as on the close button, so the click
            // does not also activate the row.
            button.Tapped += ( _, args ) => args.Handled = true;
            row.Children.Add( button );
        }

        return row;
    }

    public static Border CreateIcon( JaltatecNotification notification, ElementTheme theme )
    {
        var circle = new Border
        {
            Width = IconSize,
            Height = IconSize,
            CornerRadius = new CornerRadius( IconSize / 2 ),
            VerticalAlignment = VerticalAlignment.Top,
            Background = NativeBarItem.ResolveBrush( theme, "JaltatecModuleCircleBackgroundBrush" )
        };

        // The name is trimmed before lookup; a null icon stays null and falls through to the
        // default.
        var icon = notification.Icon?.Trim();

        // A known HugeIcon key wins first. Otherwise a short non-alphanumeric value is shown as
        // plain text, and anything else gets the Notification01Icon fallback.
        if ( !string.IsNullOrEmpty( icon ) && HugeIconData.Icons.ContainsKey( icon ) )
            circle.Child = new HugeIcon { Icon = icon, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        else if ( IsGlyph( icon ) )
            circle.Child = new TextBlock { Text = icon, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        else
            circle.Child = new HugeIcon { Icon = "Notification01Icon", FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        return circle;
    }

    static bool IsGlyph( string? value )
    {
        // The value must be non-blank, must not start with an ASCII letter or digit, and must have
        // at most two text elements. For example, "✓" passes, "ok" fails on its first character,
        // and "★★★" fails with three elements.
        return !string.IsNullOrWhiteSpace( value ) && !char.IsAsciiLetterOrDigit( value[0] ) && new System.Globalization.StringInfo( value ).LengthInTextElements <= 2;
    }

    /// <summary>
    /// Hour and minute for today, a full local date and time for anything older.
    /// </summary>
    public static string FormatTime( DateTimeOffset createdAt )
    {
        // Both sides of the comparison are in local time, so "today" means the user's calendar
        // day.
        var local = createdAt.ToLocalTime();

        // "t" is the culture's short time and "g" is its short date plus short time. Example:
        // something from yesterday at 09:30 shows its date as well as the time.
        return local.Date == DateTime.Now.Date
            ? local.ToString( "t", System.Globalization.CultureInfo.CurrentCulture )
            : local.ToString( "g", System.Globalization.CultureInfo.CurrentCulture );
    }

    /// <summary>
    /// True when a tap landed on a button inside the row, so the row skips its own activation.
    /// </summary>
    static bool IsInsideButton( DependencyObject? source, DependencyObject stopAt )
    {
        // The walk stops at the row, so a button that is an ancestor of the row never counts.
        for ( var node = source; node is not null && node != stopAt; node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent( node ) )
        {
            if ( node is ButtonBase )
                return true;
        }

        return false;
    }

    /// <summary>
    /// A one-pixel line inset by 8 on each side, in the divider brush for the given theme.
    /// </summary>
    public static Border Divider( ElementTheme theme )
    {
        return new Border
        {
            Height = 1,
            Margin = new Thickness( 8, 0, 8, 0 ),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = NativeBarItem.ResolveBrush( theme, "JaltatecPopoverDividerBrush" )
        };
    }
}
