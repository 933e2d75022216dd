/*
 * Turns a limited markdown dialect into a flat list of block records, and block text into styled
 * inline spans. Parse cuts the input to size, normalises line endings and walks the lines,
 * buffering paragraph and quote lines until a blank line, fence, rule, heading, image or other
 * block kind flushes them. Each flushed text and each heading or list item goes through
 * ParseInline, which scans characters while carrying bold and italic state across spans. Links
 * keep only destinations that pass IsSafeUrl, while block images also accept data:image/ URLs.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Jaltatec.Widgets.Runtime;

public static class WidgetMarkdown
{
	/// <summary>
	/// Longer input is cut to its first 20,000 characters before it is split, so the last line may
	/// end mid-token.
	/// </summary>
	public const int MaxLength = 20_000;
	/// <summary>
	/// The line loop stops once this many blocks exist, but one iteration can flush a pending block
	/// and then add its own, so the final count can pass this slightly.
	/// </summary>
	public const int MaxBlocks = 300;
	const int MaxIndent = 3;
	const string ImagePart = @"!\[(?<alt>[^\]]*)\]\((?<url>[^\s)]+)(?:\s+""[^""]*"")?\)";
	/// <summary>
	/// Matches a string that is only an image, with an optional quoted title that is discarded;
	/// ParseInline also applies it to a slice ending at the first ')'.
	/// </summary>
	static readonly Regex ImageLine = new(@"^!\[(?<alt>[^\]]*)\]\((?<url>[^\s)]+)(?:\s+""[^""]*"")?\)$",
		RegexOptions.CultureInvariant);
	/// <summary>
	/// Matches an image wrapped in a link, as in [![alt](src)](href).
	/// </summary>
	static readonly Regex LinkedImageLine = new(
		@"^\[!\[(?<alt>[^\]]*)\]\((?<url>[^\s)]+)(?:\s+""[^""]*"")?\)\]\((?<href>[^\s)]+)(?:\s+""[^""]*"")?\)$",
		RegexOptions.CultureInvariant);

	public static IReadOnlyList<MarkdownBlock> Parse(string? markdown)
	{
		var blocks = new List<MarkdownBlock>();
		if (string.IsNullOrWhiteSpace(markdown))
		{
			return blocks;
		}

		if (markdown.Length > MaxLength)
		{
			markdown = markdown[..MaxLength];
		}
		var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal)
			.Replace('\r', '\n')
			.Split('\n');
		var paragraph = new List<string>();
		var quote = new List<string>();
		// Maps list indent level to the last number issued there, so written numbers are ignored:
		// "1.", "5.", "9." at indent 0 render as 1, 2, 3.
		var orderedCounters = new Dictionary<int, int>();
		void FlushParagraph()
		{
			if (paragraph.Count == 0)
			{
				return;
			}
			blocks.Add(new MarkdownParagraph(ParseInline(string.Join(' ', paragraph))));
			paragraph.Clear();
		}
		void FlushQuote()
		{
			if (quote.Count == 0)
			{
				return;
			}
			blocks.Add(new MarkdownQuote(ParseInline(string.Join(' ', quote))));
			quote.Clear();
		}
		void FlushAll()
		{
			FlushParagraph();
			FlushQuote();
			orderedCounters.Clear();
		}

		for (var index = 0; index < lines.Length && blocks.Count < MaxBlocks; index++)
		{
			var line = lines[index];
			var trimmed = line.Trim();
			// The fence line's trailing text is dropped, and inner lines are kept untrimmed. An
			// unterminated fence runs to the end of the input, and the closing fence is skipped by
			// the loop's increment.
			if (trimmed.StartsWith("```", StringComparison.Ordinal))
			{
				FlushAll();
				var code = new List<string>();
				index++;
				for (; index < lines.Length && !lines[index].Trim().StartsWith("```", StringComparison.Ordinal);
					index++)
				{
					code.Add(lines[index]);
				}
				blocks.Add(new MarkdownCode(string.Join('\n', code)));
				continue;
			}
			if (trimmed.Length == 0)
			{
				FlushAll();
				continue;
			}
			if (IsRule(trimmed))
			{
				FlushAll();
				blocks.Add(new MarkdownRule());
				continue;
			}
			if (TryReadHeading(trimmed, out var level, out var headingText))
			{
				FlushAll();
				blocks.Add(new MarkdownHeading(level, ParseInline(headingText)));
				continue;
			}
			if (TryReadImage(trimmed, out var image))
			{
				FlushAll();
				// TryReadImage only returns true after assigning image, so the null-forgiving
				// operator holds here.
				blocks.Add(image!);
			}
			else if (trimmed[0] == '>')
			{
				FlushParagraph();
				orderedCounters.Clear();
				// Consecutive quote lines are joined with spaces into one quote block, and a
				// following plain line ends the quote.
				quote.Add(trimmed[1..].TrimStart());
			}
			else if (TryReadListItem(line, out var indent, out var ordered, out var content))
			{
				FlushParagraph();
				FlushQuote();
				int? number = null;
				if (ordered)
				{
					// A bullet at an indent removes that level's counter, so the next ordered item
					// there restarts at 1, while counters at other levels are kept.
					orderedCounters[indent] = orderedCounters.TryGetValue(indent, out var current) ? current + 1 : 1;
					number = orderedCounters[indent];
				}
				else
				{
					orderedCounters.Remove(indent);
				}
				blocks.Add(new MarkdownListItem(indent, number, ParseInline(content)));
			}
			else
			{
				FlushQuote();
				orderedCounters.Clear();
				paragraph.Add(trimmed);
			}
		}
		FlushAll();
		return blocks;
	}
	/// <summary>
	/// Six characters is the shortest possible image, "![](x)". A bad src rejects the whole line,
	/// which then falls through to the other block checks, but a bad href only drops the link.
	/// </summary>
	static bool TryReadImage(string trimmed, out MarkdownImage? image)
	{
		image = null;
		if (trimmed.Length < 6)
		{
			return false;
		}

		var match = LinkedImageLine.Match(trimmed);
		var linked = match.Success;
		if (!linked)
		{
			match = ImageLine.Match(trimmed);
		}
		if (!match.Success)
		{
			return false;
		}
		var url = match.Groups["url"].Value;
		if (!IsSafeImageUrl(url))
		{
			return false;
		}
		var href = linked && IsSafeUrl(match.Groups["href"].Value) ? match.Groups["href"].Value : null;
		image = new(match.Groups["alt"].Value.Trim(), url, href);
		return true;
	}

	public static bool IsSafeImageUrl(string? url) =>
		IsSafeUrl(url) || url?.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) == true;
	/// <summary>
	/// "- - -" and "***" are rules, "--" is not. Because this check runs before the list check, "-
	/// - -" never becomes a list item.
	/// </summary>
	static bool IsRule(string trimmed)
	{
		if (trimmed.Length < 3)
		{
			return false;
		}

		var marker = trimmed[0];
		return (marker is '*' or '-' or '_') && trimmed.All(c => c == marker || c == ' ') &&
			trimmed.Count(c => c == marker) >= 3;
	}
	/// <summary>
	/// "#### Title ##" gives level 3 (capped from 4) and text "Title". "#Title" and seven or more
	/// '#' are rejected.
	/// </summary>
	static bool TryReadHeading(string trimmed, out int level, out string text)
	{
		level = 0;
		text = string.Empty;
		while (level < trimmed.Length && trimmed[level] == '#')
		{
			level++;
		}

		if (level is 0 or > 6 || level >= trimmed.Length || trimmed[level] != ' ')
		{
			return false;
		}

		text = trimmed[level..].Trim().TrimEnd('#').TrimEnd();
		level = Math.Min(level, 3);
		return true;
	}
	static bool TryReadListItem(string line, out int indent, out bool ordered, out string content)
	{
		indent = 0;
		ordered = false;
		content = string.Empty;
		var offset = 0;
		// Tabs and spaces each count as one column.
		while (offset < line.Length && line[offset] is '\t' or ' ')
		{
			offset++;
		}

		var rest = line[offset..];
		if (rest.Length >= 2 && rest[0] is '*' or '+' or '-' && rest[1] == ' ')
		{
			content = rest[2..].Trim();
		}
		else
		{
			var digits = 0;
			while (digits < rest.Length && char.IsAsciiDigit(rest[digits]))
			{
				digits++;
			}

			// Accepts one to nine digits followed by '.' or ')' and a space, so "1." with nothing
			// after it is not an item.
			if (digits == 0 || digits > 9 || digits + 1 >= rest.Length || rest[digits] is not (')' or '.') ||
				rest[digits + 1] != ' ')
			{
				return false;
			}

			ordered = true;
			content = rest[(digits + 2)..].Trim();
		}
		// Two columns make one level, so 4 spaces give 2 and 7 or more give the cap of 3.
		indent = Math.Min(offset / 2, MaxIndent);
		return true;
	}
	/// <summary>
	/// Requires an absolute http or https URL with a host and no user-info part.
	/// </summary>
	public static bool IsSafeUrl(string? url) =>
		Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
		uri.Scheme is "http" or "https" &&
		!string.IsNullOrWhiteSpace(uri.Host) &&
		string.IsNullOrEmpty(uri.UserInfo);

	public static IReadOnlyList<MarkdownSpan> ParseInline(string? text)
	{
		var spans = new List<MarkdownSpan>();
		var buffer = new StringBuilder();
		var bold = false;
		var italic = false;
		void Flush()
		{
			if (buffer.Length == 0)
			{
				return;
			}
			spans.Add(new(buffer.ToString(), bold, italic, false));
			buffer.Clear();
		}

		for (var index = 0; index < text!.Length;)
		{
			var current = text[index];
			// An escape emits the next character literally; a backslash before any other character
			// stays as text.
			if (current == '\\' && index + 1 < text.Length && @"\`*_[]()#-+.!>~".Contains(text[index + 1]))
			{
				buffer.Append(text[index + 1]);
				index += 2;
				continue;
			}
			if (current == '`')
			{
				var end = text.IndexOf('`', index + 1);
				// Empty backticks ("``") are not a code span, so they are kept as text.
				if (end > index + 1)
				{
					Flush();
					spans.Add(new(text[(index + 1)..end], bold, italic, true));
					index = end + 1;
					continue;
				}
			}
			if (current == '!' && index + 1 < text.Length && text[index + 1] == '[')
			{
				var close = text.IndexOf(')', index);
				var image = close <= 0 ? Match.Empty : ImageLine.Match(text[index..(close + 1)]);
				if (image.Success)
				{
					var alt = image.Groups["alt"].Value.Trim();
					var url = image.Groups["url"].Value;
					Flush();
					// An inline image becomes its alt text, or "image" if that is empty, and links
					// to its src only if the src is http or https, so data URLs lose the link.
					spans.Add(new(alt.Length > 0 ? alt : "image", bold, italic, false, IsSafeUrl(url) ? url : null));
					index = close + 1;
					continue;
				}
			}
			if (current == '[')
			{
				var close = text.IndexOf("](", index + 1, StringComparison.Ordinal);
				var end = close > 0 ? text.IndexOf(')', close + 2) : -1;
				// The label may not contain ']'. The destination runs to the first ')', and an
				// unsafe destination leaves the label as plain text.
				if (close > index + 1 && end > close && text.IndexOf(']', index + 1) == close)
				{
					var label = text[(index + 1)..close];
					var destination = text[(close + 2)..end].Trim();
					Flush();
					spans.Add(IsSafeUrl(destination)
						? new(label, bold, italic, false, destination)
						: new(label, bold, italic));
					index = end + 1;
					continue;
				}
			}
			if (current == 'h' && StartsWithUrl(text, index))
			{
				var end = index;
				while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not '<' and not '>')
				{
					end++;
				}
				var destination = text[index..end].TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '\'', '"');
				if (IsSafeUrl(destination))
				{
					Flush();
					spans.Add(new(destination, bold, italic, false, destination));
					index += destination.Length;
					continue;
				}
			}
			if (current is '*' or '_')
			{
				if (index + 1 < text.Length && text[index + 1] == current)
				{
					// Bold opens only if a matching pair appears after at least one character;
					// once open, the next pair always closes it.
					if (bold || text.IndexOf(new string(current, 2), index + 2, StringComparison.Ordinal) > index + 2)
					{
						Flush();
						bold = !bold;
						index += 2;
						continue;
					}
				}
				else if (CanToggleItalic(text, index, current, italic))
				{
					Flush();
					italic = !italic;
					index++;
					continue;
				}
			}
			buffer.Append(current);
			index++;
		}
		Flush();
		return spans;
	}
	static bool StartsWithUrl(string text, int index) =>
		string.CompareOrdinal(text, index, "https://", 0, 8) == 0 ||
		string.CompareOrdinal(text, index, "http://", 0, 7) == 0;
	/// <summary>
	/// Closing needs a non-space before the marker. Opening needs a non-space after it and a later
	/// lone marker that can close. An '_' inside a word never toggles, so "a_b_c" stays plain.
	/// </summary>
	static bool CanToggleItalic(string text, int index, char marker, bool isOpen)
	{
		var previous = index > 0 ? text[index - 1] : ' ';
		var next = index + 1 < text.Length ? text[index + 1] : ' ';
		if (isOpen)
		{
			return !char.IsWhiteSpace(previous) && (marker == '*' || !char.IsLetterOrDigit(next));
		}
		if (char.IsWhiteSpace(next) || marker == '_' && char.IsLetterOrDigit(previous))
		{
			return false;
		}
		for (var searchIndex = index + 1; searchIndex < text.Length; searchIndex++)
		{
			if (text[searchIndex] != marker ||
				searchIndex + 1 < text.Length && text[searchIndex + 1] == marker ||
				text[searchIndex - 1] == marker ||
				char.IsWhiteSpace(text[searchIndex - 1]))
			{
				continue;
			}
			if (marker == '*' || searchIndex + 1 >= text.Length || !char.IsLetterOrDigit(text[searchIndex + 1]))
			{
				return true;
			}
		}
		return false;
	}
}
