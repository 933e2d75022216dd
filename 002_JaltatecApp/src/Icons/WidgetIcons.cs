using System;
using System.Collections.Generic;
using System.Linq;
using Jaltatec.Widgets.Runtime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Brush = Microsoft.UI.Xaml.Media.Brush;


namespace Jaltatec_App.Icons;


/// <summary>
/// Разрешает имена widget-иконок в каталог Huge Icons.
/// </summary>
internal static class WidgetIcons
{
	/// <summary>Иконка, которая всегда входит в собранный проект.</summary>
	public const string Placeholder = "AppWindowIcon";

	/// <summary>
	/// Maps every catalog name to itself with case-insensitive keys, so a lookup in any case
	/// returns the catalog's own spelling. It is built once, on first use.
	/// </summary>
	private static readonly Lazy<IReadOnlyDictionary<string, string>> Catalog =
		new( static () => HugeIconData.Icons.Keys.ToDictionary(
			static name => name, static name => name, StringComparer.OrdinalIgnoreCase ) );


	/// <summary>
	/// Находит widget-иконку по name, path, alias или unicode-codepoint.
	/// </summary>
	public static string? Find( string? name )
	{
		if ( string.IsNullOrWhiteSpace( name ) )
			return null;

		// A direct key hit returns the name as given and skips alias and codepoint resolution.
		return HugeIconData.Icons.ContainsKey( name )
			? name
			: WidgetIconNames.Resolve( name, Catalog.Value );
	}


	/// <summary>
	/// Разделяет вручную выбранную иконку на Huge Icons и text/html glyph. Локальная
	/// картинка требует context; без него она попадает в fallback placeholder.
	/// </summary>
	public static (
		string? Classification,
		string? Glyph,
		CustomWidgetIcon? CustomIcon,
		bool RecoverablyInvalid ) Classify( string? value, WidgetIconContext? context = null )
	{
		if ( string.IsNullOrWhiteSpace( value ) )
			return (null, null, null, false);

		// Order matters: a catalog match wins over a glyph decode, and both win over a package
		// image.
		var resolved = Find( value );
		if ( resolved is not null )
			return (resolved, null, null, false);

		if ( WidgetIconNames.TryDecodeGlyph( value, out var glyph ) )
			return (null, glyph, null, false);

		// A package image is tried only when a context is given; without one the value falls
		// through to the placeholder.
		if ( context is not null && WidgetIconLoader.TryParse( value, out var source ) )
		{
			var custom = new CustomWidgetIcon(
				source,
				context.Manifest,
				context.PackageDirectory,
				context.Failed is null ? null : code => context.Failed( value, code ) );

			return (null, null, custom, false);
		}

		// An unrecognised value shows the placeholder and is flagged as recoverably invalid.
		return (Placeholder, null, null, true);
	}


	/// <summary>
	/// Применяет вручную выбранную иконку к HugeIcon и FontIcon. Возвращает true только при
	/// восстановимо неверном значении, чтобы presentation мог записать одно редактирование.
	/// </summary>
	public static bool Apply( HugeIcon icon, FontIcon glyph, string? value,
		WidgetIconContext? context = null )
	{
		var (classification, text, custom, recoverablyInvalid) = Classify( value, context );
		if ( custom is not null )
		{
			// The existing CustomIcon is kept when the same source, package directory and manifest
			// instance come again.
			if ( !SameSource( icon.CustomIcon, custom ) )
			{
				icon.Icon = null;
				icon.CustomIcon = custom;
			}
		}
		else
		{
			icon.CustomIcon = null;
			icon.Icon = classification;
		}

		// The icon is hidden only when there is neither a catalog name nor a custom icon.
		icon.Visibility = classification is null && custom is null
			? Visibility.Collapsed
			: Visibility.Visible;
		glyph.Glyph = text ?? string.Empty;
		glyph.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
		return recoverablyInvalid;
	}


	/// <summary>Создает размещаемый Huge Icon, text/html fallback, custom-SVG или null.</summary>
	public static FrameworkElement? Create( string? value, double size, Brush? foreground = null,
		WidgetIconContext? context = null )
	{
		var (classification, glyphText, custom, _) = Classify( value, context );
		if ( classification is not null || custom is not null )
		{
			var icon = new HugeIcon
			{
				FontSize = size,
				VerticalAlignment = VerticalAlignment.Center,
			};
			if ( foreground is not null )
				icon.Foreground = foreground;
			if ( custom is not null )
				icon.CustomIcon = custom;
			else
				icon.Icon = classification;
			return icon;
		}

		if ( glyphText is null )
			return null;

		// The second font family is used when the first is not available.
		var fallback = new FontIcon
		{
			FontFamily = new FontFamily( "Segoe Fluent Icons, Segoe MDL2 Assets" ),
			Glyph = glyphText,
			FontSize = size,
			VerticalAlignment = VerticalAlignment.Center,
		};

		if ( foreground is not null )
			fallback.Foreground = foreground;

		return fallback;
	}


	/// <summary>
	/// Manifest is compared by reference, so an equal but separate manifest counts as a different
	/// source.
	/// </summary>
	private static bool SameSource( CustomWidgetIcon? current, CustomWidgetIcon next )
		=> current is not null &&
			current.Source == next.Source &&
			current.PackageDirectory == next.PackageDirectory &&
			ReferenceEquals( current.Manifest, next.Manifest );
}
