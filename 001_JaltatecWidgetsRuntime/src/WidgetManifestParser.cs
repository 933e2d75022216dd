/*
 * Parses and validates a version 1 `widget.json` manifest and builds a `DeclarativeWidgetManifest`
 * from it. It collects every problem as a message in one shared error list instead of stopping at
 * the first one. `ParseFile` reads the bytes and `Parse` strips a BOM, checks UTF-8 and builds a
 * `JsonDocument`. `Read` then walks the root in a fixed order: header fields, script and secrets,
 * permissions, settings, data sources, bar and popover. Last come cross-checks between permissions
 * and what the templates use, plus icon checks. Every `Read*` helper appends to the same list and
 * returns partial results, and a manifest is only built when the list is empty. `ReadScriptUi`
 * reuses the bar and popover readers for UI produced at runtime and throws on the first error.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jaltatec.Core.Models;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>Parser e validador do contrato versão 1 de <c>widget.json</c>.</summary>
public static partial class WidgetManifestParser
{
    public const string FileName = "widget.json";
    /// <summary>
    /// The 64 KB limit is checked twice: on the file length before reading and on the byte span in
    /// `Parse`, so the string and span entry points are bounded too.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024;
    /// <summary>
    /// Counted after `ReadData` drops sources with a forbidden or missing capability, so only
    /// accepted sources count toward the 8.
    /// </summary>
    public const int MaxDataSources = 8;
    /// <summary>
    /// Applies both to the popover's top-level `items` and to the `children` of each tab.
    /// </summary>
    public const int MaxPopoverItems = 32;
    /// <summary>
    /// Exceeding this adds an error, but `ReadSettings` still reads every field so per-field
    /// problems are reported as well.
    /// </summary>
    public const int MaxSettingsFields = 32;
    /// <summary>
    /// Only applies to literal `list.source` arrays, which are accepted only in UI produced by a
    /// script (`allowsLiterals`).
    /// </summary>
    public const int MaxListRows = 100;
    /// <summary>
    /// Checked by `CountImages` over the whole popover, tab children included; thumbnails on rows
    /// and lists are not counted.
    /// </summary>
    public const int MaxPopoverImages = 20;
    /// <summary>
    /// Upper bound for both `list.actions` and `header.actions`; the lower bound is 1.
    /// </summary>
    public const int MaxListItemActions = 3;
    /// <summary>
    /// Inclusive bounds for image items, checked through `OptionalNumber`; `MaxImageWidth` also
    /// caps the popover width in `ReadPopover`.
    /// </summary>
    public const double MinImageSize = 16, MaxImageWidth = 640, MaxImageHeight = 480, MaxImageRadius = 32;
    /// <summary>
    /// Upper bound for `input.maxLength`, which must also be an integer of at least 1.
    /// </summary>
    public const int MaxInputLength = 500;
    /// <summary>
    /// Inclusive bounds for `maxHeight` on markdown, list and tabs items.
    /// </summary>
    public const double MinScrollHeight = 48, MaxScrollHeight = 600;
    /// <summary>
    /// Chips groups need between 2 and this many entries.
    /// </summary>
    public const int MaxChips = 12;
    /// <summary>
    /// `MaxButtons` bounds a `buttons` group (1 to 4) and `MaxTabs` bounds a `tabs` item (1 to 8).
    /// </summary>
    private const int MaxButtons = 4, MaxTabs = 8;

    /// <summary>
    /// Holds the same 17 type names the switch in `ReadPopoverItem` handles. Within this parser the
    /// list only feeds the message for an unsupported type, so the switch is what actually decides
    /// acceptance.
    /// </summary>
    public static IReadOnlyList<string> PopoverItemTypes { get; } =
        ["title", "text", "row", "chart", "progress", "list", "separator", "button", "toggle",
         "buttons", "tabs", "image", "input", "header", "markdown", "chips", "empty"];

    /// <summary>
    /// Accepted values for `fontFamily`; `ReadPreset` also lets through any string containing '{'
    /// as a binding.
    /// </summary>
    public static IReadOnlyList<string> FontFamilies { get; } = ["system", "serif", "reading", "mono"];

    /// <summary>
    /// Accepted values for `fontSize` on text and markdown items, with the same binding exception.
    /// </summary>
    public static IReadOnlyList<string> FontSizes { get; } = ["sm", "md", "lg", "xl"];

    /// <summary>
    /// Only markdown items read `lineHeight`.
    /// </summary>
    public static IReadOnlyList<string> LineHeights { get; } = ["compact", "normal", "relaxed"];

    /// <summary>
    /// Lowercase reverse-domain ids: two or more dot-separated segments of a-z, 0-9 and '-'. For
    /// example, "com.exemplo.widget" matches, while "widget" (no dot) and "Com.x" (uppercase) fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9-]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Identifier rule shared by secret keys, settings keys, data keys and `script:` action names.
    /// It must start with a letter or '_', followed by letters, digits, '_' or '-'. For example,
    /// "api_key" passes and "1key" fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z_][A-Za-z0-9_-]*$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Requires exactly major.minor, so "1.1" passes while "1" and "1.1.0" fail before
    /// `Version.TryParse` ever sees them.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\d+\\.\\d+$")]
    private static partial Regex ApiVersionPattern();

    /// <summary>
    /// Reads and validates a manifest from disk, turning I/O and access failures into a
    /// single-error result rather than letting them throw. `expectedId`, when given, must equal the
    /// manifest id exactly.
    /// </summary>
    public static WidgetManifestParseResult ParseFile(string path, string? expectedId = null)
    {
        try
        {
            // A missing file is reported as a normal parse failure.
            var info = new FileInfo(path);
            if (!info.Exists)
                return Fail("Arquivo widget.json não encontrado.");
            // Rejects an oversized file up front so its content is never read; the message shows
            // the limit in KB, here 64.
            if (info.Length > MaxManifestBytes)
                return Fail($"Manifesto excede {MaxManifestBytes / 1024} KB ({info.Length} bytes).");
            // The sharing flags let other processes keep writing, renaming or deleting the file
            // while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte larger than the limit, so a file that grew after the length check fills the
            // buffer to 65537 bytes and `Parse` rejects it as oversized.
            var buffer = new byte[MaxManifestBytes + 1];
            var offset = 0;
            // `Stream.Read` may return fewer bytes than asked, so reading loops until end of
            // stream (0) or a full buffer.
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0) break;
                offset += read;
            }
            // Only the bytes actually read are handed to `Parse`.
            return Parse(buffer.AsSpan(0, offset), expectedId);
        }
        catch (IOException io)
        {
            return Fail($"Não foi possível ler widget.json: {io.Message}");
        }
        catch (UnauthorizedAccessException denied)
        {
            return Fail($"Sem acesso a widget.json: {denied.Message}");
        }
    }

    /// <summary>
    /// Encodes the text to UTF-8 first, so the size limit counts encoded bytes; for example, "é"
    /// weighs 2 bytes.
    /// </summary>
    public static WidgetManifestParseResult Parse(string json, string? expectedId = null)
        => Parse(Encoding.UTF8.GetBytes(json), expectedId);

    public static WidgetManifestParseResult Parse(ReadOnlySpan<byte> utf8, string? expectedId = null)
    {
        // The size check runs before the BOM is stripped, so a BOM counts toward the 64 KB.
        if (utf8.Length > MaxManifestBytes)
            return Fail($"Manifesto excede {MaxManifestBytes / 1024} KB ({utf8.Length} bytes).");
        // Byte Order Mark de editores Windows.
        if (utf8.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) utf8 = utf8[3..];
        // Catches invalid UTF-8 before JSON parsing so the error names the encoding instead of a
        // JSON position.
        if (!System.Text.Unicode.Utf8.IsValid(utf8))
            return Fail("JSON inválido: o conteúdo não está codificado em UTF-8.");
        JsonDocument document;
        try
        {
            // Trailing commas and comments are tolerated, a repeated property name makes parsing
            // fail, and nesting deeper than 32 levels is rejected as a `JsonException`.
            document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                AllowDuplicateProperties = false,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 32
            });
        }
        catch (JsonException error)
        {
            // Every JSON syntax failure becomes a single-error result carrying the parser's
            // message.
            return Fail($"JSON inválido: {error.Message}");
        }
        // The document is disposed after validation. The root is cloned first, so elements kept in
        // the manifest (raw items, scopes, params, defaults) stay readable afterwards.
        using (document)
        {
            var errors = new List<string>();
            var manifest = Read(document.RootElement.Clone(), expectedId, errors);
            // The result carries the manifest only when no error was collected; otherwise it
            // carries a null manifest and all messages.
            return new WidgetManifestParseResult(errors.Count == 0 ? manifest : null, errors);
        }
    }

    /// <summary>
    /// Shorthand for a result with no manifest and exactly one error.
    /// </summary>
    private static WidgetManifestParseResult Fail(string error) => new(null, [error]);

    /// <summary>
    /// Reads the `script` block, which is required when `runtime` is "script" and forbidden
    /// otherwise. A declarative manifest that has `script`, or a script manifest whose `script` is
    /// missing or not an object, gets the same error and null.
    /// </summary>
    private static WidgetScriptDefinition? ReadScript(JsonElement root, bool isScript, List<string> errors)
    {
        if (!root.TryGetProperty("script", out var script) || script.ValueKind != JsonValueKind.Object || !isScript)
        {
            if (isScript || root.TryGetProperty("script", out _))
                errors.Add("\"script\" é um objeto obrigatório e exclusivo do runtime script.");
            return null;
        }
        // The entry path is required and must satisfy `ScriptModulePath.IsValid`.
        var entry = RequiredString(script, "entry", errors, "script");
        if (entry is not null && !ScriptModulePath.IsValid(entry))
            errors.Add("\"script.entry\" deve ser um caminho relativo .js ou .mjs dentro do pacote.");
        // Defaults to 30 seconds. A non-integer or a value below 5 is an error, which is enough to
        // keep any manifest from being built.
        var interval = 30;
        if (script.TryGetProperty("intervalSeconds", out var intervalJson))
        {
            if (intervalJson.ValueKind != JsonValueKind.Number || !intervalJson.TryGetInt32(out interval) || interval < 5)
                errors.Add("\"script.intervalSeconds\" deve ser um inteiro ≥ 5.");
        }
        // `ui` is optional and reads as false when absent.
        var ui = ReadBoolean(script, "ui", "script", errors);
        var fullTrust = false;
        // Trust defaults to sandboxed; only the exact string "full" turns `fullTrust` on, and any
        // other value is an error.
        if (script.TryGetProperty("trust", out var trust))
        {
            if (trust.ValueKind != JsonValueKind.String || trust.GetString() is not ("sandboxed" or "full"))
                errors.Add("\"script.trust\" deve ser \"sandboxed\" ou \"full\".");
            else fullTrust = trust.GetString() == "full";
        }
        // Backslashes become forward slashes, so "src\\main.js" is stored as "src/main.js". With
        // no entry the definition is null.
        return entry is null ? null
            : new WidgetScriptDefinition(entry.Replace('\\', '/'), interval, ui, fullTrust);
    }

    /// <summary>
    /// Reads secrets for the script runtime. An absent property gives an empty list. A property on
    /// a declarative manifest, a non-array value, or more than 8 entries produces one error and an
    /// empty list.
    /// </summary>
    private static List<WidgetSecretDefinition> ReadSecrets(JsonElement root, bool isScript, List<string> errors)
    {
        var result = new List<WidgetSecretDefinition>();
        if (!root.TryGetProperty("secrets", out var secrets)) return result;
        if (!isScript || secrets.ValueKind != JsonValueKind.Array || secrets.GetArrayLength() > 8)
        {
            errors.Add("\"secrets\" deve ser uma lista de até 8 segredos e é exclusivo do runtime script.");
            return result;
        }
        // Ordinal comparison, so "Token" and "token" count as different keys.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var secret in secrets.EnumerateArray())
        {
            var path = $"secrets[{index++}]";
            if (secret.ValueKind != JsonValueKind.Object)
            {
                errors.Add($"\"{path}\" deve ser um objeto.");
                continue;
            }
            // Both required strings are read before checking either, so a secret missing both
            // reports two errors.
            var key = RequiredString(secret, "key", errors, path); var label = RequiredString(secret, "label", errors, path);
            // Keys are limited to 128 characters and must match `KeyPattern`. Because of
            // short-circuiting, `keys.Add` runs only for otherwise valid keys, and a repeated one
            // fails there.
            if (key is not null && (key.Length > 128 || !KeyPattern().IsMatch(key) || !keys.Add(key)))
                errors.Add($"\"{path}.key\" é inválida ou duplicada.");
            // A secret is kept only when its hosts are valid and both key and label are present;
            // the hosts are copied as plain strings.
            if (!secret.TryGetProperty("hosts", out var hosts) || !ValidHosts(hosts))
                errors.Add($"\"{path}.hosts\" deve listar ao menos um host válido.");
            else if (key is not null && label is not null)
                result.Add(new WidgetSecretDefinition(key, label, hosts.EnumerateArray().Select(host => host.GetString()!).ToArray()));
        }
        return result;
    }

    /// <summary>
    /// Accepts a non-empty array whose entries are all strings that `Uri.CheckHostName` recognises
    /// as a DNS name or an IPv4 or IPv6 address. A number or an empty string in the array fails the
    /// whole list.
    /// </summary>
    private static bool ValidHosts(JsonElement hosts)
    => hosts.ValueKind == JsonValueKind.Array && hosts.GetArrayLength() > 0
       && hosts.EnumerateArray().All(host => host.ValueKind == JsonValueKind.String && Uri.CheckHostName(host.GetString()) != UriHostNameType.Unknown);

    /// <summary>
    /// Maps the exact, case-sensitive names play, pause, playPause, next and previous to
    /// `MediaCommand`. Any other name, null included, returns false with `PlayPause` as the out
    /// value.
    /// </summary>
    public static bool TryParseMediaControlCommand(string? commandName, out MediaCommand command)
    {
        switch (commandName)
        {
            case "play":
                command = MediaCommand.Play;
                return true;
            case "pause":
                command = MediaCommand.Pause;
                return true;
            case "playPause":
                command = MediaCommand.PlayPause;
                return true;
            case "next":
                command = MediaCommand.Next;
                return true;
            case "previous":
                command = MediaCommand.Previous;
                return true;
            default:
                command = MediaCommand.PlayPause;
                return false;
        }
    }

    /// <summary>
    /// Strips the "media.control:" prefix and parses the remainder, so "media.control:next" yields
    /// `Next`. Null or any other prefix returns false.
    /// </summary>
    public static bool TryParseMediaControlAction(string? action, out MediaCommand command)
    {
        if (action is not null && action.StartsWith("media.control:", StringComparison.Ordinal))
            return TryParseMediaControlCommand(action["media.control:".Length..], out command);
        command = MediaCommand.PlayPause;
        return false;
    }

    /// <summary>
    /// Validates an optional action string and returns it even when invalid, so callers can still
    /// test its prefix; the error list keeps an invalid action out of any manifest. `allowed` false
    /// makes any present action an error, and `property` lets the same rules apply to `backAction`.
    /// </summary>
    private static string? ReadAction(
        JsonElement item,
        string path,
        bool isScript,
        List<string> errors,
        bool allowsActions,
        bool allowed = true,
        string property = "action")
    {
        // Absence and JSON null both mean no action; a non-string value is reported by
        // `OptionalString`.
        var action = OptionalString(item, property, errors, path);
        if (action is null) return null;
        // Before API 1.1 any action is an error, but it is still validated so format problems are
        // reported too.
        if (!allowsActions)
            errors.Add($"\"{path}.{property}\" exige \"apiVersion\" 1.1.");
        // Splits on the first ':'. A missing separator or an empty suffix, as in "open:", is
        // invalid.
        var separator = action.IndexOf(':');
        var invalid = !allowed || separator < 0 || separator == action.Length - 1;
        if (!invalid)
        {
            invalid = action[..separator] switch
            {
                "script" => !isScript || !KeyPattern().IsMatch(action[(separator + 1)..]),
                "open" => action.Contains('{') ? false
                    : !Uri.TryCreate(action[(separator + 1)..], UriKind.Absolute, out var target) ? true
                    : target.Scheme is not ("https" or "http"),
                "copy" => false,
                "media.control" => !TryParseMediaControlCommand(action[(separator + 1)..], out _),
                _ => true
            };
        }
        if (invalid)
            errors.Add($"\"{path}.{property}\" inválida; use open:, copy:, media.control: (play, pause, playPause, next, previous) ou script: (runtime script).");
        return action;
    }

    /// <summary>
    /// Validates the manifest root and assembles the manifest, returning null whenever any error
    /// was collected along the way.
    /// </summary>
    private static DeclarativeWidgetManifest? Read(JsonElement root, string? expectedId, List<string> errors)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            errors.Add("A raiz do manifesto deve ser um objeto.");
            return null;
        }
        // `manifestVersion` must be an integer equal to `WidgetApi.ManifestVersion`. When it is
        // missing it is recorded as 0, with the error already added.
        if (!root.TryGetProperty("manifestVersion", out var version) || version.ValueKind != JsonValueKind.Number
                                                                    || !version.TryGetInt32(out var manifestVersion))
        {
            errors.Add("\"manifestVersion\" é obrigatório e deve ser um inteiro.");
            manifestVersion = 0;
        }
        else if (manifestVersion != WidgetApi.ManifestVersion)
            errors.Add($"\"manifestVersion\" {manifestVersion} não suportado (esperado {WidgetApi.ManifestVersion}).");

        // A missing or malformed `apiVersion` leaves `api` at 0.0. That makes `allowsActions`
        // false, so every 1.1 feature in the manifest also gets an "exige 1.1" error.
        var apiText = RequiredString(root, "apiVersion", errors);
        var api = new Version(0, 0);
        if (apiText is not null)
        {
            // Failure resets `api` to 0.0 rather than leaving whatever `TryParse` wrote to the out
            // parameter.
            if (!ApiVersionPattern().IsMatch(apiText) || !Version.TryParse(apiText, out api!))
            {
                errors.Add($"\"apiVersion\" \"{apiText}\" deve ter o formato major.minor.");
                api = new Version(0, 0);
            }
            else if (!WidgetApi.IsCompatible(api))
                errors.Add($"\"apiVersion\" {apiText} é incompatível com a API do host {WidgetApi.Current}.");
        }

        // The id must be at most 128 characters, match `IdPattern` and not be a native widget id.
        // The folder comparison runs even when the format is wrong, so both problems can be
        // reported.
        var id = RequiredString(root, "id", errors);
        if (id is not null)
        {
            if (id.Length > 128 || !IdPattern().IsMatch(id))
                errors.Add($"\"id\" \"{id}\" deve estar em domínio reverso minúsculo (ex.: com.exemplo.widget).");
            else if (WidgetCatalog.IsNativeId(id))
                errors.Add($"\"id\" \"{id}\" é reservado para um widget nativo.");
            if (expectedId is not null && !string.Equals(id, expectedId, StringComparison.Ordinal))
                errors.Add($"A pasta \"{expectedId}\" deve ter o mesmo nome do id \"{id}\".");
        }

        // Whitespace-only names are already rejected by `RequiredString`, so in practice this
        // enforces the 64-character maximum.
        var name = RequiredString(root, "name", errors);
        if (name is not null && (name.Length == 0 || name.Length > 64))
            errors.Add("\"name\" deve ter entre 1 e 64 caracteres.");

        // `version` is only required to be non-blank text; its format is not checked here.
        var versionText = RequiredString(root, "version", errors);

        // Only "declarative" and "script" are accepted. A missing runtime leaves `isScript` false,
        // so script-only sections are then reported as not allowed.
        var runtime = RequiredString(root, "runtime", errors);
        var isScript = runtime == "script";
        if (runtime is not null && runtime != "declarative" && !isScript)
            errors.Add($"\"runtime\" \"{runtime}\" não suportado; use \"declarative\" ou \"script\".");
        // `allowsActions` (API 1.1 or later) gates actions, tones, presets and the newer item
        // types. The script runtime itself also needs 1.1.
        var allowsActions = api >= new Version(1, 1);
        if (isScript && api < new Version(1, 1))
            errors.Add("\"runtime\" script exige \"apiVersion\" 1.1 ou superior.");
        // Script and secrets come after `isScript` is known, because both depend on it.
        var script = ReadScript(root, isScript, errors);
        var secrets = ReadSecrets(root, isScript, errors);
        // The category is trimmed and lowercased before lookup, so " Media " is checked as
        // "media". When absent it becomes "utilities" on the built manifest.
        var category = OptionalString(root, "category", errors, "manifest")?.Trim().ToLowerInvariant();
        if (category is not null && !WidgetCategories.IsKnown(category))
            errors.Add($"\"category\" \"{category}\" desconhecida; use uma de: {string.Join(", ", WidgetCategories.Ids)}.");
        // The summary is trimmed before the 120-character check, so surrounding spaces do not
        // count.
        var summary = OptionalString(root, "summary", errors, "manifest")?.Trim();
        if (summary is not null && summary.Length > 120)
            errors.Add("\"summary\" deve ter no máximo 120 caracteres.");

        // Permissions are read before the templates because the cross-checks below inspect the
        // parsed list.
        var permissions = ReadPermissions(root, errors);
        var settings = ReadSettings(root, errors);
        var data = ReadData(root, settings, errors);
        // When `bar` or `popover` is absent the element stays default with kind `Undefined`.
        // `ReadBar` then reports `bar` as required, while `ReadPopover` treats it as no popover.
        root.TryGetProperty("bar", out var barJson);
        root.TryGetProperty("popover", out var popoverJson);
        var bar = ReadBar(barJson, "bar", isScript, allowsActions, errors);
        var popover = ReadPopover(popoverJson, "popover", isScript, allowsActions, errors);
        // `fs.read` is accepted in a declarative widget only when the popover shows images or
        // row/list thumbnails.
        if (!isScript && !UsesImage(popover) && permissions.Any(p => p.Capability == "fs.read"))
            errors.Add("A permissão \"fs.read\" só é aceita em widgets com runtime \"script\" ou que usem \"image\"/\"thumbnail\".");
        if (!isScript && permissions.Any(p => p.Capability == "notifications"))
            errors.Add("A permissão \"notifications\" só é aceita em widgets com runtime \"script\".");
        // Any `media.control:` action in the bar or popover, nested ones included, requires the
        // matching permission.
        if (UsesMediaControlAction(bar, popover) && !permissions.Any(p => p.Capability == "media.control"))
            errors.Add("Ações \"media.control:\" exigem a permissão \"media.control\" em \"permissions\".");
        // Icons are checked over the whole raw root once permissions and trust are known, since
        // `WidgetIconLoader.Validate` depends on both.
        ValidateCustomIcons(root, "manifest", permissions, script?.FullTrust ?? false, errors);

        // Reaching the construction below means `RequiredString` produced id, name and version,
        // since any failure would have added an error.
        if (errors.Count > 0) return null;
        var manifest = new WidgetManifest(id!, name!, versionText!, api,
                isScript ? WidgetRuntimeKind.Script : WidgetRuntimeKind.Declarative, permissions)
            { ManifestVersion = manifestVersion, Category = category ?? "utilities", Summary = summary ?? string.Empty, FullTrust = script?.FullTrust ?? false };
        return new DeclarativeWidgetManifest(manifest, settings, data, bar, popover) { Script = script, Secrets = secrets };
    }

    /// <summary>
    /// Missing, non-string, empty or whitespace-only values add "obrigatório" and return null.
    /// Otherwise the text is returned untrimmed. `path` prefixes the property in the message, e.g.
    /// "secrets[0].key".
    /// </summary>
    private static string? RequiredString(JsonElement obj, string property, List<string> errors, string? path = null)
    {
        var where = path is null ? property : $"{path}.{property}";
        if (!obj.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(element.GetString()))
        {
            errors.Add($"\"{where}\" é obrigatório e deve ser texto.");
            return null;
        }
        return element.GetString();
    }

    /// <summary>
    /// Absence and JSON null return null silently, a non-string adds an error, and an empty string
    /// comes back as "".
    /// </summary>
    private static string? OptionalString(JsonElement obj, string property, List<string> errors, string path)
    {
        if (!obj.TryGetProperty(property, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.String)
        {
            errors.Add($"\"{path}.{property}\" deve ser texto.");
            return null;
        }
        return element.GetString();
    }

    /// <summary>Valida os ícones personalizados em qualquer nível do manifesto.</summary>
    /// <remarks>Ícones com interpolação <c>{...}</c> só são validados aqui quando são data URI.</remarks>
    private static void ValidateCustomIcons(
        JsonElement element, string path,
        IReadOnlyCollection<WidgetPermission> permissions, bool fullTrust, List<string> errors)
    {
        // Recursive walk over objects and arrays; scalar values end the recursion.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // The root path "manifest" is left out of child paths, so messages read
                    // "bar.icon" rather than "manifest.bar.icon".
                    var child = path == "manifest" ? property.Name : $"{path}.{property.Name}";
                    // Any string property named `icon` at any depth is treated as a custom icon;
                    // an `icon` holding an object or array is walked like any other value.
                    if (property.Name == "icon" && property.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = property.Value.GetString()!;
                        if (WidgetIconLoader.TryParse(value, out var source)
                            && (source.Kind == WidgetIconSourceKind.DataUri || !value.Contains('{')))
                        {
                            // `Validate` returns a problem description or null; each problem
                            // becomes one error with the icon's path.
                            var problem = WidgetIconLoader.Validate(source, permissions, fullTrust);
                            if (problem is not null)
                                errors.Add($"\"{child}\": ícone personalizado inválido ({problem}).");
                        }
                        // Skips recursion, since a string value has nothing beneath it.
                        continue;
                    }
                    ValidateCustomIcons(property.Value, child, permissions, fullTrust, errors);
                }
                break;
            case JsonValueKind.Array:
            {
                var index = 0;
                foreach (var child in element.EnumerateArray())
                    ValidateCustomIcons(child, $"{path}[{index++}]", permissions, fullTrust, errors);
                break;
            }
        }
    }

    /// <summary>
    /// Reads `permissions` into a list, defaulting to empty. Each entry needs a `capability`,
    /// `required` defaults to true, and `scope` is an optional object. A capability declared twice
    /// is an error and only the first is kept.
    /// </summary>
    private static List<WidgetPermission> ReadPermissions(JsonElement root, List<string> errors)
    {
        var result = new List<WidgetPermission>();
        if (!root.TryGetProperty("permissions", out var permissions)) return result;
        if (permissions.ValueKind != JsonValueKind.Array)
        {
            errors.Add("\"permissions\" deve ser uma lista.");
            return result;
        }
        var index = 0;
        foreach (var permission in permissions.EnumerateArray())
        {
            var path = $"permissions[{index++}]";
            if (permission.ValueKind != JsonValueKind.Object)
            {
                errors.Add($"\"{path}\" deve ser um objeto.");
                continue;
            }
            var capability = RequiredString(permission, "capability", errors, path);
            var required = true;
            if (permission.TryGetProperty("required", out var requiredJson))
            {
                // A non-boolean `required` is reported and the permission stays required.
                if (requiredJson.ValueKind is JsonValueKind.True or JsonValueKind.False) required = requiredJson.GetBoolean();
                else errors.Add($"\"{path}.required\" deve ser booleano.");
            }
            JsonElement? scope = null;
            // A JSON null scope is treated the same as an absent one.
            if (permission.TryGetProperty("scope", out var scopeJson) && scopeJson.ValueKind != JsonValueKind.Null)
            {
                if (scopeJson.ValueKind != JsonValueKind.Object) errors.Add($"\"{path}.scope\" deve ser um objeto.");
                else scope = scopeJson;
            }
            if (capability is not null)
            {
                if (result.Any(p => p.Capability == capability))
                    errors.Add($"Permissão \"{capability}\" declarada mais de uma vez.");
                else
                {
                    // `http.get`, `http.post` and `network.ping` need a host list, `fs.read` needs
                    // a path list, and `images.remote` refuses any scope. Other capabilities keep
                    // their scope unchecked. The permission is recorded even when its scope has
                    // errors.
                    if (capability is "http.get" or "http.post" or "network.ping") ValidateHttpScope(scope, path, capability, errors);
                    else if (capability == "fs.read") ValidateFileScope(scope, path, errors);
                    else if (capability == "images.remote" && scope.HasValue)
                        errors.Add($"\"{path}.scope\" não é aceito em \"{capability}\": a permissão vale para qualquer host HTTPS público.");
                    result.Add(new WidgetPermission(capability, required, scope));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// True when the bar action or any popover item, searched recursively, uses a `media.control:`
    /// action.
    /// </summary>
    private static bool UsesMediaControlAction(WidgetBarTemplate bar, WidgetPopoverTemplate? popover)
    {
        if (bar.Action?.StartsWith("media.control:", StringComparison.Ordinal) == true)
            return true;
        return popover is not null && popover.Items.Any(UsesMediaControl);
    }

    /// <summary>
    /// Looks at the item's own action and back action, its grouped buttons and actions, and the
    /// children of every tab.
    /// </summary>
    private static bool UsesMediaControl(WidgetPopoverItem item)
        => item.Action?.StartsWith("media.control:", StringComparison.Ordinal) == true
           || item.BackAction?.StartsWith("media.control:", StringComparison.Ordinal) == true
           || item.Buttons.Any(UsesMediaControl) || item.Actions.Any(UsesMediaControl)
           || item.Tabs.Any(tab => tab.Children.Any(UsesMediaControl));

    /// <summary>
    /// Indica se o popover usa imagens ou miniaturas, caso em que <c>fs.read</c> também é
    /// aceito fora do runtime script.
    /// </summary>
    private static bool UsesImage(WidgetPopoverTemplate? popover)
        => popover is not null && popover.Items.Any(UsesImage);

    /// <summary>
    /// An item counts as using an image if it is an image item, a row or list with a non-blank
    /// `thumbnail` string in its raw JSON, or a tab containing such an item. `&amp;&amp;` binds
    /// tighter than `||`, so the thumbnail test applies only to rows and lists.
    /// </summary>
    private static bool UsesImage(WidgetPopoverItem item)
        => item.Type == "image"
           || item.Type is "row" or "list" && item.Raw.ValueKind == JsonValueKind.Object
               && item.Raw.TryGetProperty("thumbnail", out var thumbnail)
               && thumbnail.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(thumbnail.GetString())
           || item.Tabs.Any(tab => tab.Children.Any(UsesImage));

    /// <summary>
    /// Counts only image-type items, recursing into tab children. For example, 3 top-level images
    /// plus a tab holding 2 gives 5. Thumbnails are not counted.
    /// </summary>
    private static int CountImages(IReadOnlyList<WidgetPopoverItem> items)
    {
        var count = 0;
        foreach (var item in items)
        {
            if (item.Type == "image") count++;
            foreach (var tab in item.Tabs) count += CountImages(tab.Children);
        }
        return count;
    }

    /// <summary>
    /// `fs.read` needs `scope.paths` as a non-empty array. Each entry must be a string accepted by
    /// `ScriptFileBridge.ValidatePattern`, which returns a reason or null, and every bad entry adds
    /// its own error.
    /// </summary>
    private static void ValidateFileScope(JsonElement? scope, string path, List<string> errors)
    {
        if (!scope.HasValue || !scope.Value.TryGetProperty("paths", out var paths)
            || paths.ValueKind != JsonValueKind.Array || paths.GetArrayLength() == 0)
        {
            errors.Add($"\"{path}.scope.paths\" é obrigatório para fs.read e deve listar ao menos um caminho.");
            return;
        }
        foreach (var pathJson in paths.EnumerateArray())
        {
            var reason = pathJson.ValueKind == JsonValueKind.String
                ? Jaltatec.Widgets.Runtime.Scripting.ScriptFileBridge.ValidatePattern(pathJson.GetString())
                : "deve ser texto";
            if (reason is not null)
                errors.Add($"\"{path}.scope.paths\" contém um caminho inválido {pathJson.GetRawText()}: {reason}.");
        }
    }

    /// <summary>
    /// `network.ping` hosts go through `NetworkPingDataProvider.TryNormalizeHost`, while HTTP
    /// capabilities use `Uri.CheckHostName`. Each invalid host adds an error showing its raw JSON.
    /// </summary>
    private static void ValidateHttpScope(JsonElement? scope, string path, string capability, List<string> errors)
    {
        if (!scope.HasValue || !scope.Value.TryGetProperty("hosts", out var hosts)
            || hosts.ValueKind != JsonValueKind.Array || hosts.GetArrayLength() == 0)
        {
            errors.Add($"\"{path}.scope.hosts\" é obrigatório para {capability} e deve listar ao menos um host.");
            return;
        }
        foreach (var host in hosts.EnumerateArray())
        {
            var valid = host.ValueKind == JsonValueKind.String && (capability == "network.ping"
                ? NetworkPingDataProvider.TryNormalizeHost(host.GetString(), out _)
                : Uri.CheckHostName(host.GetString()) != UriHostNameType.Unknown);
            if (!valid)
                errors.Add($"\"{path}.scope.hosts\" contém um host inválido: {host.GetRawText()}.");
        }
    }

    /// <summary>
    /// An absent or JSON null `settings` gives the empty schema. `version` defaults to 1 and falls
    /// back to 1 after an error, and a missing `fields` array gives a schema with no fields.
    /// </summary>
    private static WidgetSettingsSchema ReadSettings(JsonElement root, List<string> errors)
    {
        if (!root.TryGetProperty("settings", out var settings) || settings.ValueKind == JsonValueKind.Null)
            return WidgetSettingsSchema.Empty;
        if (settings.ValueKind != JsonValueKind.Object)
        {
            errors.Add("\"settings\" deve ser um objeto.");
            return WidgetSettingsSchema.Empty;
        }
        var version = 1;
        if (settings.TryGetProperty("version", out var versionJson))
        {
            if (versionJson.ValueKind != JsonValueKind.Number || !versionJson.TryGetInt32(out version) || version < 1)
            {
                errors.Add("\"settings.version\" deve ser um inteiro ≥ 1.");
                version = 1;
            }
        }
        var fields = new List<WidgetSettingField>();
        if (!settings.TryGetProperty("fields", out var fieldsJson))
            return new WidgetSettingsSchema(version, fields);
        if (fieldsJson.ValueKind != JsonValueKind.Array)
        {
            errors.Add("\"settings.fields\" deve ser uma lista.");
            return new WidgetSettingsSchema(version, fields);
        }
        // Too many fields is reported, but reading continues so problems in every field are still
        // listed.
        if (fieldsJson.GetArrayLength() > MaxSettingsFields)
            errors.Add($"\"settings.fields\" aceita no máximo {MaxSettingsFields} campos.");
        var index = 0;
        foreach (var fieldJson in fieldsJson.EnumerateArray())
        {
            var path = $"settings.fields[{index++}]";
            if (fieldJson.ValueKind != JsonValueKind.Object)
            {
                errors.Add($"\"{path}\" deve ser um objeto.");
                continue;
            }
            var key = RequiredString(fieldJson, "key", errors, path);
            var typeText = RequiredString(fieldJson, "type", errors, path);
            var label = RequiredString(fieldJson, "label", errors, path);
            if (key is not null && !KeyPattern().IsMatch(key))
                errors.Add($"\"{path}.key\" \"{key}\" deve conter apenas letras, dígitos, '_' ou '-'.");
            // Compares against fields already accepted into the list, so a key repeated in a later
            // field is reported once per repeat.
            if (key is not null && fields.Any(f => f.Key == key))
                errors.Add($"Campo de settings \"{key}\" duplicado.");
            // "select" is an alias for choice; any other text leaves the type null and is reported
            // below.
            var type = typeText switch
            {
                "text" => WidgetSettingType.Text,
                "number" => WidgetSettingType.Number,
                "boolean" => WidgetSettingType.Boolean,
                "choice" or "select" => WidgetSettingType.Choice,
                _ => (WidgetSettingType?)null
            };
            if (typeText is not null && type is null)
                errors.Add($"\"{path}.type\" \"{typeText}\" inválido; use text, number, boolean ou choice.");
            // Choice options may be strings, where value and label are the same ("c" gives
            // "c"/"c"), or objects with a string `value` and optional `label`, e.g.
            // {"value":"c","label":"Celsius"}. Anything else is an error.
            var choices = new List<WidgetSettingChoice>();
            if (type == WidgetSettingType.Choice)
            {
                if (!fieldJson.TryGetProperty("options", out var options)
                    || options.ValueKind != JsonValueKind.Array || options.GetArrayLength() == 0)
                    errors.Add($"\"{path}.options\" é obrigatório para choice.");
                else foreach (var option in options.EnumerateArray())
                {
                    if (option.ValueKind == JsonValueKind.String)
                        choices.Add(new WidgetSettingChoice(option.GetString()!, option.GetString()!));
                    else if (option.ValueKind == JsonValueKind.Object
                             && option.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        var optionLabel = option.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                            ? l.GetString()! : v.GetString()!;
                        choices.Add(new WidgetSettingChoice(v.GetString()!, optionLabel));
                    }
                    else errors.Add($"\"{path}.options\" contém opção inválida: {option.GetRawText()}.");
                }
            }
            // The default must match the field type. A number field with "5" fails, and a choice
            // default must equal one of the option values. An unknown type accepts any default,
            // since its error is already recorded.
            JsonElement? defaultValue = null;
            if (fieldJson.TryGetProperty("default", out var defaultJson) && defaultJson.ValueKind != JsonValueKind.Null)
            {
                defaultValue = defaultJson;
                var compatible = type switch
                {
                    WidgetSettingType.Text => defaultJson.ValueKind == JsonValueKind.String,
                    WidgetSettingType.Number => defaultJson.ValueKind == JsonValueKind.Number,
                    WidgetSettingType.Boolean => defaultJson.ValueKind is JsonValueKind.True or JsonValueKind.False,
                    WidgetSettingType.Choice => defaultJson.ValueKind == JsonValueKind.String
                                                && choices.Any(o => o.Value == defaultJson.GetString()),
                    _ => true
                };
                if (!compatible) errors.Add($"\"{path}.default\" não corresponde ao tipo \"{typeText}\".");
            }
            // A field joins the schema only when key, type and label were all read.
            if (key is not null && type is not null && label is not null)
                fields.Add(new WidgetSettingField(key, type.Value, label, defaultValue, choices));
        }
        return new WidgetSettingsSchema(version, fields);
    }

    /// <summary>
    /// Each property of `data` becomes a source keyed by the property name. Names must match
    /// `KeyPattern` and cannot be the reserved "settings" or "script". `schemaVersion` defaults to
    /// 1 and `params` must be an object when present.
    /// </summary>
    private static List<WidgetDataSource> ReadData(
        JsonElement root, WidgetSettingsSchema settings, List<string> errors)
    {
        var sources = new List<WidgetDataSource>();
        if (!root.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null) return sources;
        if (data.ValueKind != JsonValueKind.Object)
        {
            errors.Add("\"data\" deve ser um objeto.");
            return sources;
        }
        foreach (var entry in data.EnumerateObject())
        {
            var path = $"data.{entry.Name}";
            if (!KeyPattern().IsMatch(entry.Name) || entry.Name is "settings" or "script")
            {
                errors.Add($"Chave de dados \"{entry.Name}\" inválida (reservada ou com caracteres não permitidos).");
                continue;
            }
            var item = entry.Value;
            if (item.ValueKind != JsonValueKind.Object)
            {
                errors.Add($"\"{path}\" deve ser um objeto.");
                continue;
            }
            var capability = RequiredString(item, "capability", errors, path);
            var schemaVersion = 1;
            if (item.TryGetProperty("schemaVersion", out var schemaJson))
            {
                if (schemaJson.ValueKind != JsonValueKind.Number || !schemaJson.TryGetInt32(out schemaVersion) || schemaVersion < 1)
                    errors.Add($"\"{path}.schemaVersion\" deve ser um inteiro ≥ 1.");
            }
            JsonElement? parameters = null;
            if (item.TryGetProperty("params", out var paramsJson) && paramsJson.ValueKind != JsonValueKind.Null)
            {
                if (paramsJson.ValueKind != JsonValueKind.Object)
                    errors.Add($"\"{path}.params\" deve ser um objeto.");
                else parameters = paramsJson;
            }
            // These capabilities are refused as data sources; a source with no capability is
            // dropped after its error.
            if (capability is "http.post" or "media.control" or "fs.read" or "notifications")
                errors.Add($"\"{path}\" não aceita {capability} como fonte de dados.");
            else if (capability is not null) sources.Add(new WidgetDataSource(entry.Name, capability, schemaVersion, parameters));
        }
        // The limit is counted over accepted sources, and exceeding it is an error without
        // trimming the list.
        if (sources.Count > MaxDataSources)
            errors.Add($"\"data\" aceita no máximo {MaxDataSources} fontes ({sources.Count} declaradas).");

        // Cada capacidade requerida por uma fonte de dados precisa estar declarada.
        var declared = root.TryGetProperty("permissions", out var perms) && perms.ValueKind == JsonValueKind.Array
            ? perms.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object
                                                && e.TryGetProperty("capability", out var c)
                                                && c.ValueKind == JsonValueKind.String)
                .Select(e => e.GetProperty("capability").GetString()!).ToHashSet()
            : [];
        // The declared set comes from the raw `permissions` JSON, not from `ReadPermissions`, and
        // matches names ordinally. A source "weather" using "http.get" therefore needs some object
        // in `permissions` whose capability string is exactly "http.get".
        foreach (var source in sources.Where(s => !declared.Contains(s.Capability)))
            errors.Add($"\"data.{source.Key}\" usa \"{source.Capability}\", que não está declarada em \"permissions\".");
        return sources;
    }

    /// <summary>Lê apenas a seção visual de um template gerado em runtime, sem <c>data</c>.</summary>
    internal static WidgetUiTemplate ReadScriptUi(JsonElement ui)
    {
        // UI returned by a script is validated at run time, so failures are thrown as
        // `ScriptFailure` instead of being collected.
        if (ui.ValueKind != JsonValueKind.Object)
            throw new ScriptFailure("ui.invalid", "\"ui\" deve ser um objeto.");
        var errors = new List<string>();
        // Here the bar is optional (null when absent), and both script runtime and API 1.1 rules
        // are assumed, so `script:` actions and the newer types pass.
        var bar = ui.TryGetProperty("bar", out var barJson) ? ReadBar(barJson, "ui.bar", true, true, errors) : null;
        var hasPopover = ui.TryGetProperty("popover", out var popoverJson);
        // `allowsLiterals` lets charts, progress and lists carry literal values. `hasPopover`
        // records whether the property exists, so an explicit JSON null gives a null popover with
        // `hasPopover` true.
        var popover = ReadPopover(popoverJson, "ui.popover", true, true, errors, allowsLiterals: true);
        // Only the first collected message is thrown.
        if (errors.Count > 0) throw new ScriptFailure("ui.invalid", errors[0]);
        return new WidgetUiTemplate(bar, popover, hasPopover);
    }

    /// <summary>
    /// Reads the bar template, which must be an object with a non-empty `icon` or `text`. `tone`
    /// and `iconTone` require API 1.1.
    /// </summary>
    private static WidgetBarTemplate ReadBar(
        JsonElement bar, string path, bool isScript, bool allowsActions, List<string> errors)
    {
        if (bar.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"\"{path}\" é obrigatório e deve ser um objeto.");
            return new WidgetBarTemplate(null, null, null, null, null); // placeholder para não encadear falhas
        }
        var icon = OptionalString(bar, "icon", errors, path);
        var text = OptionalString(bar, "text", errors, path);
        var tooltip = OptionalString(bar, "tooltip", errors, path);
        var action = ReadAction(bar, path, isScript, errors, allowsActions);
        var tone = ReadTone(bar, path, allowsActions, errors);
        var iconTone = ReadTone(bar, path, allowsActions, errors, "iconTone");
        if (string.IsNullOrEmpty(icon) && string.IsNullOrEmpty(text))
            errors.Add($"\"{path}\" precisa de \"icon\" ou \"text\".");
        return new WidgetBarTemplate(icon, text, tooltip, action, tone) { IconTone = iconTone };
    }

    /// <summary>
    /// `Undefined` (absent) or null means no popover. A width, when given, must lie between 160 and
    /// 640. Items are required, and too many items stops reading them altogether, so no per-item
    /// errors follow.
    /// </summary>
    private static WidgetPopoverTemplate? ReadPopover(
        JsonElement popover, string path, bool isScript, bool allowsActions, List<string> errors,
        bool allowsLiterals = false)
    {
        if (popover.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        if (popover.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"\"{path}\" deve ser um objeto.");
            return null;
        }
        // The maximum popover width is tied to the widest allowed image.
        const double MinWidth = 160, MaxWidth = MaxImageWidth;
        double? width = null;
        if (popover.TryGetProperty("width", out var widthJson))
        {
            if (widthJson.ValueKind != JsonValueKind.Number || widthJson.GetDouble() is < MinWidth or > MaxWidth)
                errors.Add($"\"{path}.width\" deve ser um número entre {MinWidth.ToString(CultureInfo.InvariantCulture)} e {MaxWidth.ToString(CultureInfo.InvariantCulture)}.");
            else width = widthJson.GetDouble();
        }
        var items = new List<WidgetPopoverItem>();
        if (!popover.TryGetProperty("items", out var itemsJson) || itemsJson.ValueKind != JsonValueKind.Array)
        {
            errors.Add($"\"{path}.items\" é obrigatório e deve ser uma lista.");
            return new WidgetPopoverTemplate(width, items);
        }
        // Items are not read in this case, so the returned template is empty and only the count
        // error is reported.
        if (itemsJson.GetArrayLength() > MaxPopoverItems)
        {
            errors.Add($"\"{path}.items\" aceita no máximo {MaxPopoverItems} itens ({itemsJson.GetArrayLength()} declarados).");
            return new WidgetPopoverTemplate(width, items);
        }
        var index = 0;
        foreach (var itemJson in itemsJson.EnumerateArray())
        {
            var item = ReadPopoverItem(itemJson, $"{path}.items[{index++}]", isScript, allowsActions, errors,
                allowsLiterals: allowsLiterals);
            // Items that could not be read at all (non-object, no type) are left out; items with
            // other errors are kept so nested checks still run.
            if (item is not null) items.Add(item);
        }
        var images = CountImages(items);
        if (images > MaxPopoverImages)
            errors.Add($"\"{path}\" aceita no máximo {MaxPopoverImages} imagens ({images} declaradas).");
        return new WidgetPopoverTemplate(width, items);
    }

    /// <summary>
    /// Validates one popover item and returns it, or null when it is not an object, has no type, or
    /// breaks a nesting rule. `grouped` marks children of `buttons` or `actions`, and `inTab` marks
    /// children of a tab. `allowsLiterals` permits literal data in UI produced by a script.
    /// </summary>
    private static WidgetPopoverItem? ReadPopoverItem(
        JsonElement item, string path, bool isScript, bool allowsActions, List<string> errors,
        bool allowsLiterals = false, bool grouped = false, bool inTab = false)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            errors.Add($"\"{path}\" deve ser um objeto.");
            return null;
        }
        // Grouped children default to "button" when `type` is absent. Types are lowercased, so
        // "Button" is accepted as "button".
        var type = grouped && !item.TryGetProperty("type", out _) ? "button" : RequiredString(item, "type", errors, path)?.ToLowerInvariant();
        if (type is null) return null;
        // Inside a buttons group or an actions list only buttons are allowed.
        if (grouped && type != "button")
        {
            errors.Add($"\"{path}.type\" deve ser button.");
            return null;
        }
        // Only these types may carry an `action`; on any other type a present action is reported
        // as invalid.
        var action = ReadAction(item, path, isScript, errors, allowsActions,
            allowed: type is "row" or "list" or "button" or "toggle" or "image" or "input" or "chips");
        // These item types only exist from API 1.1 on.
        if (type is "button" or "toggle" or "header" or "buttons" or "image" or "input" or "chips" or "empty" or "markdown")
        {
            if (!allowsActions)
                errors.Add($"\"{path}.type\" exige \"apiVersion\" 1.1.");
        }
        var buttons = Array.Empty<WidgetPopoverItem>();
        var actions = Array.Empty<WidgetPopoverItem>();
        var tabs = Array.Empty<WidgetPopoverTab>();
        var chips = Array.Empty<WidgetPopoverChip>();
        string? selected = null, tabLabels = null, backAction = null;
        var hasLiteralValues = false;
        switch (type)
        {
            // Title and text items need a non-blank `text`; text items may also set font presets.
            case "title" or "text":
                RequiredString(item, "text", errors, path);
                if (type == "text")
                {
                    // Presets da API 1.1: família e tamanho da fonte do texto.
                    ReadPreset(item, "fontFamily", path, allowsActions, errors, FontFamilies);
                    ReadPreset(item, "fontSize", path, allowsActions, errors, FontSizes);
                }
                break;
            case "row":
                RequiredString(item, "label", errors, path);
                ReadRowListExtras(item, path, allowsActions, errors);
                break;
            case "chart":
                // With literals, `value` may be an array of numbers, and a `series` array is also
                // accepted. Otherwise `series` or `value` must be a non-blank path string. For
                // example, {"type":"chart","value":[1,2,3]} in script UI sets `hasLiteralValues`.
                hasLiteralValues = allowsLiterals && HasArray(item, "value");
                if (!hasLiteralValues && (!allowsLiterals || !HasArray(item, "series")))
                    if (!HasString(item, "series")
                        && !HasString(item, "value"))
                        errors.Add($"\"{path}.series\" deve ser um caminho ou uma lista.");
                // The lower bound `double.Epsilon` means `max` must be strictly positive.
                OptionalNumber(item, "max", errors, path, double.Epsilon, double.MaxValue);
                if (allowsLiterals) OptionalString(item, "field", errors, path);
                break;
            case "progress":
                // A numeric `amount` is accepted only with literals, where it just has to be
                // finite; otherwise `amount` must be a binding path string.
                if (allowsLiterals && item.TryGetProperty("amount", out var amountJson)
                    && amountJson.ValueKind == JsonValueKind.Number)
                    OptionalNumber(item, "amount", errors, path, double.MinValue, double.MaxValue);
                else RequiredString(item, "amount", errors, path);
                OptionalNumber(item, "max", errors, path, double.Epsilon, double.MaxValue);
                break;
            case "list":
                // With literals, `source` may be an array of at most 100 rows; otherwise it must
                // be a path string. `max` must be an integer from 1 to 100.
                if (allowsLiterals && item.TryGetProperty("source", out var sourceJson)
                    && sourceJson.ValueKind == JsonValueKind.Array)
                {
                    if (sourceJson.GetArrayLength() > MaxListRows) errors.Add($"\"{path}.source\" aceita no máximo {MaxListRows} itens.");
                }
                else RequiredString(item, "source", errors, path);
                RequiredString(item, "label", errors, path);
                OptionalNumber(item, "max", errors, path, 1, 100, integer: true);
                ReadRowListExtras(item, path, allowsActions, errors);
                ReadMaxHeight(item, path, allowsActions, errors);
                // Row actions are a list of 1 to 3 grouped buttons and need API 1.1.
                if (item.TryGetProperty("actions", out var children) && children.ValueKind != JsonValueKind.Null)
                {
                    if (!allowsActions)
                        errors.Add($"\"{path}.actions\" exige \"apiVersion\" 1.1.");
                    actions = [.. ReadListActions(children, path, isScript, allowsActions, errors)];
                }
                break;
            case "image":
                // Image items need a `source`; size, fit and radius are optional but bounded when
                // given.
                RequiredString(item, "source", errors, path);
                OptionalNumber(item, "width", errors, path, MinImageSize, MaxImageWidth);
                OptionalNumber(item, "height", errors, path, MinImageSize, MaxImageHeight);
                ReadToken(item, "fit", path, errors, "contain", "cover");
                OptionalNumber(item, "radius", errors, path, 0, MaxImageRadius);
                OptionalString(item, "alt", errors, path);
                break;
            case "input":
                // An input item must post to a `script:` action in the script runtime, so in a
                // declarative manifest it always fails.
                if (action is null) RequiredString(item, "action", errors, path);
                if (!isScript || action?.StartsWith("script:", StringComparison.Ordinal) != true)
                    errors.Add($"\"{path}.action\" exige script:<nome> no runtime script.");
                OptionalString(item, "label", errors, path);
                OptionalString(item, "placeholder", errors, path);
                OptionalString(item, "value", errors, path);
                OptionalString(item, "submitLabel", errors, path);
                ReadBoolean(item, "disabled", path, errors);
                OptionalNumber(item, "maxLength", errors, path, 1, MaxInputLength, integer: true);
                break;
            // Buttons and toggles both need a label and an action. Only buttons take `loading`,
            // `icon` and `style`, while a toggle needs a boolean `value` and a `script:` action.
            case "button" or "toggle":
                RequiredString(item, "label", errors, path);
                if (action is null) RequiredString(item, "action", errors, path);
                ReadBoolean(item, "disabled", path, errors);
                if (type == "button") ReadLoading(item, path, allowsActions, errors);
                if (type == "button")
                {
                    OptionalString(item, "icon", errors, path);
                    ReadToken(item, "style", path, errors, "primary", "secondary", "danger");
                }
                else
                {
                    ReadBoolean(item, "value", path, errors, required: true);
                    if (!isScript || action?.StartsWith("script:", StringComparison.Ordinal) != true)
                        errors.Add($"\"{path}.action\" exige script:<nome> no runtime script.");
                }
                break;
            case "buttons":
                // A `buttons` item holds 1 to 4 grouped buttons.
                buttons = [.. ReadButtons(item, path, isScript, allowsActions, errors)];
                break;
            case "tabs":
                // Tabs cannot nest; children read in `ReadTabs` carry `inTab`, so a tabs item
                // among them is rejected.
                if (inTab)
                {
                    errors.Add($"\"{path}.type\" não permite tabs dentro de outra aba.");
                    return null;
                }
                tabs = [.. ReadTabs(item, path, isScript, allowsActions, errors, allowsLiterals)];
                ReadMaxHeight(item, path, allowsActions, errors);
                // `selected` must be an existing tab id unless it contains '{', in which case it
                // is left as a binding.
                selected = OptionalString(item, "selected", errors, path);
                if (selected is not null && !selected.Contains('{')
                    && !tabs.Any(tab => tab.Id == selected))
                    errors.Add($"\"{path}.selected\" deve corresponder ao id de uma aba ou usar um binding.");
                tabLabels = OptionalString(item, "labels", errors, path);
                if (tabLabels is not null and not "auto" and not "icons")
                    errors.Add($"\"{path}.labels\" deve ser \"auto\" ou \"icons\".");
                break;
            case "header":
                RequiredString(item, "title", errors, path);
                OptionalString(item, "subtitle", errors, path);
                OptionalString(item, "icon", errors, path);
                ReadLoading(item, path, allowsActions, errors);
                // `backAction` uses the full action rules even though the header's own `action` is
                // refused by the allowed-types rule above.
                backAction = ReadAction(item, path, isScript, errors, allowsActions, property: "backAction");
                // Header actions follow the list action rules but each one must also have an icon.
                if (item.TryGetProperty("actions", out var headerActions) && headerActions.ValueKind != JsonValueKind.Null)
                    actions = [.. ReadListActions(headerActions, path, isScript, allowsActions, errors, requireIcon: true)];
                break;
            case "markdown":
                RequiredString(item, "text", errors, path);
                // Markdown checks its `maxHeight` range directly; the item type itself already
                // needs 1.1.
                OptionalNumber(item, "maxHeight", errors, path, MinScrollHeight, MaxScrollHeight);
                ReadPreset(item, "fontFamily", path, allowsActions, errors, FontFamilies);
                ReadPreset(item, "fontSize", path, allowsActions, errors, FontSizes);
                ReadPreset(item, "lineHeight", path, allowsActions, errors, LineHeights);
                break;
            case "chips":
                // A chips item holds 2 to 12 chips and posts the selection to a `script:` action;
                // `selected` must be a chip id or a binding.
                chips = [.. ReadChips(item, path, errors)];
                selected = OptionalString(item, "selected", errors, path);
                if (selected is not null && !selected.Contains('{')
                    && !chips.Any(chip => chip.Id == selected))
                    errors.Add($"\"{path}.selected\" deve corresponder ao id de um chip ou usar um binding.");
                if (action is null) RequiredString(item, "action", errors, path);
                if (!isScript || action?.StartsWith("script:", StringComparison.Ordinal) != true)
                    errors.Add($"\"{path}.action\" exige script:<nome> no runtime script.");
                break;
            case "empty":
                RequiredString(item, "title", errors, path);
                OptionalString(item, "icon", errors, path);
                break;
            case "separator":
                break;
            // An unknown type is reported but the item is still returned, so its other properties
            // have been checked.
            default:
                errors.Add($"\"{path}.type\" \"{type}\" não é suportado; use {string.Join(", ", PopoverItemTypes)}.");
                break;
        }
        // Only text, row and progress items read `tone`; on other types the property is not
        // checked.
        var tone = type is "text" or "row" or "progress" ? ReadTone(item, path, allowsActions, errors) : null;
        // `value` is read as text except for toggles (boolean) and literal charts (array), where
        // the string check would misreport it. The raw element is kept for later rendering.
        return new WidgetPopoverItem(type,
            OptionalString(item, "text", errors, path),
            OptionalString(item, "label", errors, path),
            type == "toggle" || hasLiteralValues ? null : OptionalString(item, "value", errors, path),
            item, action)
        {
            Tone = tone,
            Buttons = buttons,
            Actions = actions,
            Tabs = tabs,
            Selected = selected,
            TabLabels = tabLabels,
            BackAction = backAction,
            Chips = chips
        };
    }

    /// <summary>
    /// Reads 1 to 8 tabs with unique ids under ordinal comparison. Each tab needs `id`, `title` and
    /// a `children` array of at most 32 items. A tab with bad children is skipped entirely, and one
    /// missing id or title is read but not kept.
    /// </summary>
    private static List<WidgetPopoverTab> ReadTabs(
        JsonElement item, string path, bool isScript, bool allowsActions,
        List<string> errors, bool allowsLiterals)
    {
        var result = new List<WidgetPopoverTab>();
        if (!item.TryGetProperty("tabs", out var tabs) || tabs.ValueKind != JsonValueKind.Array
            || tabs.GetArrayLength() is < 1 or > MaxTabs)
        { errors.Add($"\"{path}.tabs\" deve ser uma lista de 1 a {MaxTabs} abas."); return result; }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var tabJson in tabs.EnumerateArray())
        {
            var tabPath = $"{path}.tabs[{index++}]";
            if (tabJson.ValueKind != JsonValueKind.Object) { errors.Add($"\"{tabPath}\" deve ser um objeto."); continue; }
            var id = RequiredString(tabJson, "id", errors, tabPath);
            var title = RequiredString(tabJson, "title", errors, tabPath);
            var icon = OptionalString(tabJson, "icon", errors, tabPath);
            if (id is not null && !ids.Add(id)) errors.Add($"\"{tabPath}.id\" está duplicado: \"{id}\".");
            if (!tabJson.TryGetProperty("children", out var children)
                || children.ValueKind != JsonValueKind.Array || children.GetArrayLength() > MaxPopoverItems)
                { errors.Add($"\"{tabPath}.children\" deve ser uma lista de até {MaxPopoverItems} componentes."); continue; }
            var childItems = new List<WidgetPopoverItem>();
            var childIndex = 0;
            foreach (var childJson in children.EnumerateArray())
            {
                var child = ReadPopoverItem(childJson, $"{tabPath}.children[{childIndex++}]", isScript, allowsActions, errors,
                    allowsLiterals, inTab: true);
                if (child is not null) childItems.Add(child);
            }
            if (id is not null && title is not null) result.Add(new WidgetPopoverTab(id, title, icon, childItems));
        }
        return result;
    }

    /// <summary>
    /// Extra row and list properties, all from API 1.1: `subtitle`, `badge` and `thumbnail` text;
    /// `valueTone` and `badgeTone` tokens or bindings; and an `ellipsis` boolean.
    /// </summary>
    private static void ReadRowListExtras(JsonElement item, string path, bool allowsActions, List<string> errors)
    {
        foreach (var property in new[] { "subtitle", "badge" })
        {
            if (OptionalString(item, property, errors, path) is not null && !allowsActions)
                errors.Add($"\"{path}.{property}\" exige \"apiVersion\" 1.1.");
        }
        ReadTone(item, path, allowsActions, errors, "valueTone", allowBinding: true);
        ReadTone(item, path, allowsActions, errors, "badgeTone", allowBinding: true);
        if (OptionalString(item, "thumbnail", errors, path) is not null && !allowsActions)
            errors.Add($"\"{path}.thumbnail\" exige \"apiVersion\" 1.1.");
        if (item.TryGetProperty("ellipsis", out var ellipsis) && ellipsis.ValueKind != JsonValueKind.Null)
        {
            ReadBoolean(item, "ellipsis", path, errors);
            if (!allowsActions) errors.Add($"\"{path}.ellipsis\" exige \"apiVersion\" 1.1.");
        }
    }

    /// <summary>
    /// Lê de 1 a 3 ações de um item, cada uma como um botão agrupado; com <paramref name="requireIcon"/>
    /// cada ação precisa de um ícone.
    /// </summary>
    private static List<WidgetPopoverItem> ReadListActions(
        JsonElement children, string path, bool isScript, bool allowsActions, List<string> errors,
        bool requireIcon = false)
    {
        var actions = new List<WidgetPopoverItem>();
        // The list must hold between 1 and 3 entries; otherwise one error covers it and no action
        // is read.
        if (children.ValueKind != JsonValueKind.Array || children.GetArrayLength() is < 1 or > MaxListItemActions)
        { errors.Add($"\"{path}.actions\" deve ser uma lista de 1 a {MaxListItemActions} ações."); return actions; }
        var index = 0;
        foreach (var childJson in children.EnumerateArray())
        {
            var childPath = $"{path}.actions[{index++}]";
            // `grouped` makes each entry a button by default and refuses other types.
            var child = ReadPopoverItem(childJson, childPath, isScript, allowsActions, errors, grouped: true);
            if (child is null) continue;
            // The icon is checked on the raw JSON, so it must be a non-blank string.
            if (requireIcon && !HasString(childJson, "icon")) errors.Add($"\"{childPath}.icon\" é obrigatório nos botões do cabeçalho.");
            actions.Add(child);
        }
        return actions;
    }

    /// <summary>
    /// Reads the `items` of a buttons group, which must hold 1 to 4 grouped buttons.
    /// </summary>
    private static List<WidgetPopoverItem> ReadButtons(
        JsonElement item, string path, bool isScript, bool allowsActions, List<string> errors)
    {
        var buttons = new List<WidgetPopoverItem>();
        if (!item.TryGetProperty("items", out var children) || children.ValueKind != JsonValueKind.Array
            || children.GetArrayLength() is < 1 or > MaxButtons)
        { errors.Add($"\"{path}.items\" deve ser uma lista de 1 a {MaxButtons} botões."); return buttons; }
        var index = 0;
        foreach (var childJson in children.EnumerateArray())
        {
            var child = ReadPopoverItem(childJson, $"{path}.items[{index++}]", isScript, allowsActions, errors, grouped: true);
            if (child is not null) buttons.Add(child);
        }
        return buttons;
    }

    /// <summary>Teto de altura (próprio rolável desde a API 1.1) com os limites dos blocos roláveis.</summary>
    private static void ReadMaxHeight(JsonElement item, string path, bool allowsActions, List<string> errors)
    {
        // An absent or JSON null `maxHeight` is ignored entirely, including the version check.
        if (!item.TryGetProperty("maxHeight", out var m) || m.ValueKind == JsonValueKind.Null) return;
        // Bounded to 48..600; any value present before API 1.1 is also an error.
        OptionalNumber(item, "maxHeight", errors, path, MinScrollHeight, MaxScrollHeight);
        if (!allowsActions) errors.Add($"\"{path}.maxHeight\" exige \"apiVersion\" 1.1.");
    }

    /// <summary>
    /// Reads 2 to 12 chips with unique ids, each needing `id` and `label`. Chips missing either are
    /// dropped after their error.
    /// </summary>
    private static List<WidgetPopoverChip> ReadChips(JsonElement item, string path, List<string> errors)
    {
        var result = new List<WidgetPopoverChip>();
        if (!item.TryGetProperty("items", out var children) || children.ValueKind != JsonValueKind.Array
            || children.GetArrayLength() is < 2 or > MaxChips)
        { errors.Add($"\"{path}.items\" deve ser uma lista de 2 a {MaxChips} chips."); return result; }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var childJson in children.EnumerateArray())
        {
            var childPath = $"{path}.items[{index++}]";
            if (childJson.ValueKind != JsonValueKind.Object)
            { errors.Add($"\"{childPath}\" deve ser um objeto."); continue; }
            var id = RequiredString(childJson, "id", errors, childPath);
            var label = RequiredString(childJson, "label", errors, childPath);
            var icon = OptionalString(childJson, "icon", errors, childPath);
            if (id is not null && !ids.Add(id))
                errors.Add($"\"{childPath}.id\" está duplicado: \"{id}\".");
            if (id is not null && label is not null) result.Add(new WidgetPopoverChip(id, label, icon));
        }
        return result;
    }

    /// <summary>
    /// A preset present before API 1.1 is an error. The value must be a string from `allowed`,
    /// matched case-sensitively, or a binding containing '{'. For example,
    /// "fontSize":"{settings.size}" passes.
    /// </summary>
    private static void ReadPreset(
        JsonElement item, string key, string path, bool allowsActions, List<string> errors,
        IReadOnlyList<string> allowed)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return;
        if (!allowsActions) errors.Add($"\"{path}.{key}\" exige \"apiVersion\" 1.1.");
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { } preset
            && (allowed.Contains(preset) || preset.Contains('{'))) return;
        errors.Add($"\"{path}.{key}\" deve ser um de: {string.Join(", ", allowed)} (ou um binding).");
    }

    /// <summary>
    /// `loading` may be a boolean or a binding string containing '{'; any value present before API
    /// 1.1 is an error.
    /// </summary>
    private static void ReadLoading(
        JsonElement item, string path, bool allowsActions, List<string> errors)
    {
        if (!item.TryGetProperty("loading", out var value) || value.ValueKind == JsonValueKind.Null) return;
        if (!allowsActions) errors.Add($"\"{path}.loading\" exige \"apiVersion\" 1.1.");
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False
            || (value.ValueKind == JsonValueKind.String && value.GetString()!.Contains('{'))) return;
        errors.Add($"\"{path}.loading\" deve ser booleano ou um binding.");
    }


    private static bool HasArray(JsonElement item, string key)
        => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array;

    /// <summary>
    /// With `allowBinding`, a string containing '{' skips the token check and returns null, leaving
    /// it to be resolved later. Otherwise the value must be one of the six tones. A valid tone, or
    /// a binding, before API 1.1 is an error.
    /// </summary>
    private static string? ReadTone(
        JsonElement item, string path, bool allowsActions, List<string> errors,
        string key = "tone", bool allowBinding = false)
    {
        if (allowBinding && item.TryGetProperty(key, out var valueJson)
            && valueJson.ValueKind == JsonValueKind.String && valueJson.GetString()!.Contains('{'))
        {
            if (!allowsActions) errors.Add($"\"{path}.{key}\" exige \"apiVersion\" 1.1.");
            return null;
        }
        var result = ReadToken(item, key, path, errors, "default", "muted", "accent",
            "success", "warning", "danger");
        if (result is not null && !allowsActions)
            errors.Add($"\"{path}.{key}\" exige \"apiVersion\" 1.1.");
        return result;
    }

    /// <summary>
    /// Absence returns null, but a JSON null is present and therefore an error. The match is exact
    /// and case-sensitive, so "Cover" fails where "cover" passes.
    /// </summary>
    private static string? ReadToken(
        JsonElement item, string key, string path, List<string> errors, params string[] allowed)
    {
        if (!item.TryGetProperty(key, out var value)) return null;
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { } token
            && allowed.Contains(token)) return token;
        errors.Add($"\"{path}.{key}\" deve ser um de: {string.Join(", ", allowed)}.");
        return null;
    }

    /// <summary>
    /// When the property is absent, `value` stays default with kind `Undefined`, so there is no
    /// error unless `required`. JSON null or any other non-boolean is an error. The result is false
    /// in every failing case.
    /// </summary>
    private static bool ReadBoolean(JsonElement item, string key, string path, List<string> errors,
        bool required = false)
    {
        if (item.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return value.GetBoolean();
        if (required || value.ValueKind != JsonValueKind.Undefined)
            errors.Add($"\"{path}.{key}\" deve ser booleano.");
        return false;
    }

    /// <summary>
    /// True only for a string that is not empty or whitespace.
    /// </summary>
    private static bool HasString(JsonElement obj, string property)
        => obj.TryGetProperty(property, out var e) && e.ValueKind == JsonValueKind.String
                                                   && !string.IsNullOrWhiteSpace(e.GetString());

    /// <summary>
    /// Absent or JSON null values are skipped. Others must be finite numbers within the inclusive
    /// bounds, and integers when asked; for example, `maxLength` 12.5 fails. The message is chosen
    /// by kind: integer range, plain range, or "positivo" when `max` is `double.MaxValue`.
    /// </summary>
    private static void OptionalNumber(
        JsonElement obj, string property, List<string> errors, string path,
        double min, double max, bool integer = false)
    {
        if (!obj.TryGetProperty(property, out var element) || element.ValueKind == JsonValueKind.Null) return;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var value)
                                                       || !double.IsFinite(value) || value < min || value > max
                                                       || (integer && value != Math.Floor(value)))
            errors.Add(integer
                ? $"\"{path}.{property}\" deve ser um número inteiro entre {Format(min)} e {Format(max)}."
                : max < double.MaxValue
                    ? $"\"{path}.{property}\" deve ser um número entre {Format(min)} e {Format(max)}."
                    : $"\"{path}.{property}\" deve ser um número positivo.");
    }

    /// <summary>
    /// Uses invariant culture so messages always show a '.' decimal point, e.g. 0.5 rather than
    /// "0,5".
    /// </summary>
    internal static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
}
