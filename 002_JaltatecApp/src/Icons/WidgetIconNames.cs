using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;


namespace Jaltatec_App.Icons;


/// <summary>
/// Reads the icon names a widget may write: the catalog name in any case ("Clock01Icon",
/// "clock01icon"), its kebab or snake alias with or without the "-icon" suffix ("clock-01"),
/// optionally behind a prefix path ("hugeicons:clock-01", "hugeicons/clock-01"), and text glyphs
/// ("&amp;#xE710;", "U+E710", "\uE710", "★").
/// </summary>
internal static class WidgetIconNames
{
	/// <summary>
	/// The catalog's spelling for <paramref name="name"/>, or null. Names with a file extension
	/// are pictures and are left to the package image loader.
	/// </summary>
	public static string? Resolve( string name, IReadOnlyDictionary<string, string> catalog )
	{
		var text = name.Trim();
		// Only the last segment of a prefixed name is the icon name.
		var start = text.LastIndexOfAny( ['/', '\\', ':'] ) + 1;
		text = text[start..];
		if ( text.Length == 0 || text.Contains( '.' ) )
			return null;

		// The catalog lookup ignores case, so dropping separators turns an alias into the name.
		var compact = string.Concat( text.Where( char.IsLetterOrDigit ) );
		if ( compact.Length == 0 )
			return null;
		if ( !compact.EndsWith( "Icon", StringComparison.OrdinalIgnoreCase ) )
			compact += "Icon";
		return catalog.TryGetValue( compact, out var resolved ) ? resolved : null;
	}


	/// <summary>
	/// Decodes a glyph written as an HTML entity, a U+/0x/\u code point, or one literal character.
	/// </summary>
	public static bool TryDecodeGlyph( string value, out string glyph )
	{
		glyph = string.Empty;
		var text = value.Trim();
		if ( text.Length == 0 )
			return false;

		if ( text.Contains( '&' ) && text.EndsWith( ';' ) )
			text = WebUtility.HtmlDecode( text );
		else if ( TryCodePoint( text, out var decoded ) )
			text = decoded;

		// Anything longer than one character (a grapheme, so emoji count as one) is a name, not a
		// glyph.
		if ( new StringInfo( text ).LengthInTextElements != 1 || char.IsWhiteSpace( text, 0 ) )
			return false;

		glyph = text;
		return true;
	}


	private static bool TryCodePoint( string text, out string decoded )
	{
		decoded = string.Empty;
		string? hex = null;
		foreach ( var prefix in new[] { "U+", "u+", "\\u", "\\U", "0x", "0X" } )
		{
			if ( text.StartsWith( prefix, StringComparison.Ordinal ) )
			{
				hex = text[prefix.Length..];
				break;
			}
		}

		if ( hex is null
			|| !int.TryParse( hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var codePoint )
			|| codePoint is < 0x20 or > 0x10FFFF or (>= 0xD800 and <= 0xDFFF) )
			return false;

		decoded = char.ConvertFromUtf32( codePoint );
		return true;
	}
}
