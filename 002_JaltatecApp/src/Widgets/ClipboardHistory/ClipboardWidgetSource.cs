/*
 * Keeps a clipboard history for a widget. The system message window reports clipboard changes and
 * hotkey presses. Each change is read after a short delay, filtered by privacy flags and ignored
 * apps, turned into a text or image entry, and added through ClipboardHistoryRules. User actions
 * and captured entries go through Commit, which schedules a debounced save to the encrypted store
 * when persistence is on and raises Changed on the dispatcher thread. Stored history is loaded
 * only by the first Configure call made while the widget is enabled, and Dispose writes a final
 * save and releases the listener and hotkey.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Jaltatec.Core.ClipboardHistory;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Jaltatec_App.Widgets.ClipboardHistory;

internal sealed class ClipboardWidgetSource : IWidgetSource, IDisposable {
    /// <summary>
    /// Clipboard formats checked before capture: if this one is present, the content is skipped
    /// unless private recording is on.
    /// </summary>
    private const string ExcludeFormat = "ExcludeClipboardContentFromMonitorProcessing";
    /// <summary>
    /// If this format is present and its first 32-bit value is zero, the content is skipped unless
    /// private recording is on.
    /// </summary>
    private const string HistoryFormat = "CanIncludeInClipboardHistory";
    private readonly EncryptedClipboardStore _store;
    private readonly SystemMessageWindow _window;
    private readonly DispatcherQueue _dispatcher;
    private readonly Action _openPopover;
    private ClipboardHistoryState _state = new();
    /// <summary>
    /// _loaded makes the store load happen once, and _enabled holds the last applied state so
    /// listening is switched only when it changes.
    /// </summary>
    private bool _loaded, _enabled, _recordPrivate;
    private bool _persist = true;
    /// <summary>
    /// _saveQueued is a 0/1 flag that allows only one pending delayed save, and _readVersion counts
    /// notifications so only the newest one in a burst is read.
    /// </summary>
    private int _limit = 50, _saveQueued, _readVersion;
    private string _hotkey = "none";
    public string Id => "clipboard";
    public event Action? Changed;
    public bool HotkeyAvailable { get; private set; } = true;
    public ClipboardHistoryState State => _state;
    public string Hotkey => _hotkey;
    public ClipboardWidgetSource(EncryptedClipboardStore store, SystemMessageWindow window, DispatcherQueue dispatcher, Action openPopover) {
        _store = store; _window = window; _dispatcher = dispatcher; _openPopover = openPopover;
        _window.ClipboardChanged += OnClipboardChanged;
        // Hotkey presses are shared across owners, so only the "clipboard" owner opens the
        // popover.
        _window.HotkeyPressed += owner => { if (owner == "clipboard") _openPopover(); };
    }
    public void Configure(WidgetSettings widgets) {
        // A missing or non-numeric value gives 50, while "5" clamps to 10 and "900" clamps to 500.
        _limit = int.TryParse(widgets.GetOption(Id, "historyLimit"), out var limit) ? Math.Clamp(limit, 10, 500) : 50;
        _recordPrivate = widgets.GetOption(Id, "recordPrivate") == "yes";
        var persist = widgets.GetOption(Id, "persist") != "no";
        var enabled = widgets.IsEnabled(Id);
        var hotkey = enabled ? widgets.GetOption(Id, "hotkey") : "none";
        if (!_loaded && enabled) {
            _loaded = true;
            _state = persist ? _store.Load() : new ClipboardHistoryState();
            _state = _state with { Entries = ClipboardHistoryRules.Trim(_state.Entries, _limit) };
        }
        // _persist starts true, so a first Configure with persist "no" deletes the stored file,
        // and switching persistence back on queues a save of the current state.
        if (persist != _persist) {
            _persist = persist;
            if (persist) QueueSave(); else TryDelete();
        }
        // HotkeyAvailable records whether the window accepted the registration.
        if (hotkey != _hotkey) { _hotkey = hotkey; HotkeyAvailable = _window.SetHotkey("clipboard", hotkey); }
        if (enabled != _enabled) { _enabled = enabled; _window.SetClipboardListening(enabled); }
        // Raised directly on the caller's thread, unlike Commit, which marshals to the dispatcher.
        Changed?.Invoke();
    }
    public void SetDemand(WidgetDemand demand) { }
    public void SetPaused(bool paused) { _state = _state with { Paused = paused }; Commit(); }
    public void TogglePin(Guid id) => Change(entry => entry.Id == id, entry => entry with { Pinned = !entry.Pinned });
    public void Delete(Guid id) { _state = _state with { Entries = [.. _state.Entries.Where(entry => entry.Id != id)] }; Commit(); }
    public void ClearUnpinned() { _state = _state with { Entries = [.. _state.Entries.Where(entry => entry.Pinned)] }; Commit(); }
    /// <summary>
    /// The name is normalized first, and an empty or already ignored name changes nothing and
    /// commits nothing.
    /// </summary>
    public void AddIgnoredApp(string app) { var value = ClipboardHistoryRules.NormalizeApp(app); if (value.Length > 0 && !ClipboardHistoryRules.IsIgnored(_state, value)) { _state = _state with { IgnoredApps = [.. _state.IgnoredApps, value] }; Commit(); } }
    /// <summary>
    /// Matches the given name case-insensitively as passed, without normalizing it.
    /// </summary>
    public void RemoveIgnoredApp(string app) { _state = _state with { IgnoredApps = [.. _state.IgnoredApps.Where(item => !string.Equals(item, app, StringComparison.OrdinalIgnoreCase))] }; Commit(); }
    public async Task CopyAsync(ClipEntry entry) {
        var data = new DataPackage();
        if (entry.Kind == ClipKind.Image && entry.Image is { } bytes) {
            // The stream is rewound to 0 after writing so the bitmap reference reads from the
            // start.
            var stream = new InMemoryRandomAccessStream(); await stream.WriteAsync(bytes.AsBuffer()); stream.Seek(0);
            data.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
        }
        else if (entry.Text is { } text) {
            data.SetText(text);
            // A link entry also gets a web-link format, but only when its trimmed text parses as
            // an absolute URI.
            if (entry.Kind == ClipKind.Link && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var link)) data.SetWebLink(link);
        }
        // Flush keeps the content on the clipboard after this app exits.
        Clipboard.SetContent(data); Clipboard.Flush();
    }
    private void Change(Func<ClipEntry, bool> match, Func<ClipEntry, ClipEntry> update) {
        _state = _state with { Entries = [.. _state.Entries.Select(entry => match(entry) ? update(entry) : entry)] };
        // The list is trimmed again with the current limit after the update.
        _state = _state with { Entries = ClipboardHistoryRules.Trim(_state.Entries, _limit) };
        Commit();
    }
    // Clipboard updates can arrive in a short burst (for example plain text plus file or image
    // variants). Capture the newest stable value once so every notification cannot write and
    // encrypt the same disk entry.
    private async void OnClipboardChanged() {
        // Disabled or paused notifications return before the version bump, so they never cancel a
        // pending read.
        if (!_enabled || _state.Paused) return;
        // For three notifications within 120 ms, the handlers get versions 1, 2 and 3, and after
        // the delay only version 3 continues.
        var version = Interlocked.Increment(ref _readVersion);
        var app = SystemMessageWindow.ClipboardOwnerApp();
        // The version is already bumped here, so a copy from an ignored app also cancels a pending
        // earlier read.
        if (ClipboardHistoryRules.IsIgnored(_state, app)) return;
        await Task.Delay(120);
        if (version != _readVersion) return;
        ClipEntry? entry = null;
        try {
            var view = Clipboard.GetContent();
            var formats = view.AvailableFormats;
            if (_recordPrivate || (!formats.Contains(ExcludeFormat) && (!formats.Contains(HistoryFormat) || !await IsFalseFlag(view, HistoryFormat)))) {
                // Text is preferred. Blank text or text longer than MaxTextLength gives no entry,
                // and the bitmap is not tried in that case.
                if (view.Contains(StandardDataFormats.Text)) {
                    var text = await view.GetTextAsync();
                    if (!string.IsNullOrWhiteSpace(text) && text.Length <= ClipboardHistoryRules.MaxTextLength) entry = new ClipEntry { Kind = ClipboardClassifier.Classify(text), Text = text, SourceApp = app, CopiedAt = DateTimeOffset.Now };
                    
                }
                else if (view.Contains(StandardDataFormats.Bitmap))
                    entry = await ReadImageAsync(view, app);
            }
        }
        catch {
            // Another process holds the clipboard, or the sender exposed no readable snapshot.
            return;
        }
        if (entry is null) return;
        _state = ClipboardHistoryRules.Add(_state, entry, _limit);
        Commit();
    }
    /// <summary>
    /// Returns true only when the data is a stream of at least 4 bytes whose first 32-bit value is
    /// 0. Any error returns false, which lets the capture proceed.
    /// </summary>
    private static async Task<bool> IsFalseFlag(DataPackageView view, string format) { try { return await view.GetDataAsync(format) is IRandomAccessStream s && s.Size >= 4 && await ReadIntAsync(s) == 0; } catch { return false; } }
    /// <summary>
    /// Returns -1 when fewer than 4 bytes were read.
    /// </summary>
    private static async Task<int> ReadIntAsync(IRandomAccessStream stream) { var buffer = new Windows.Storage.Streams.Buffer(4); await stream.ReadAsync(buffer, 4, InputStreamOptions.None); var bytes = buffer.ToArray(); return bytes.Length == 4 ? BitConverter.ToInt32(bytes) : -1; }
    private static async Task<ClipEntry?> ReadImageAsync(DataPackageView view, string app) {
        try {
            var reference = await view.GetBitmapAsync(); using var source = await reference.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(source); var width = decoder.PixelWidth; var height = decoder.PixelHeight;
            using var software = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            using var output = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
            encoder.SetSoftwareBitmap(software);
            // A 3200x1800 image gives a scale of 0.5 and is encoded at 1600x900, while an 800x600
            // image gives a scale of 1 and no transform.
            var scale = Math.Min(1.0, 1600.0 / Math.Max(width, height));
            if (scale < 1) { encoder.BitmapTransform.ScaledWidth = (uint)(width * scale); encoder.BitmapTransform.ScaledHeight = (uint)(height * scale); encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant; }
            // An oversized PNG drops the entry. The stored width and height are the decoded sizes,
            // not the scaled ones.
            await encoder.FlushAsync(); if (output.Size > ClipboardHistoryRules.MaxImageBytes) return null;
            var bytes = new byte[output.Size]; output.Seek(0); await output.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return new ClipEntry { Kind = ClipKind.Image, Image = bytes, ImageWidth = (int)width, ImageHeight = (int)height, SourceApp = app, CopiedAt = DateTimeOffset.Now };
        }
        catch { return null; }
    }

    private void Commit() {
        if (_persist) QueueSave();
        // Clipboard reads can finish off the UI thread, so Changed is queued onto the dispatcher
        // when needed.
        if (_dispatcher.HasThreadAccess) Changed?.Invoke(); else _dispatcher.TryEnqueue(() => Changed?.Invoke());
    }
    /// <summary>
    /// The first caller sets the flag and saves after 800 ms, and later calls in that window return
    /// early. The flag is cleared before saving, so changes made afterwards queue another save of
    /// the newest _state. Save errors are ignored.
    /// </summary>
    private void QueueSave() { if (Interlocked.Exchange(ref _saveQueued, 1) != 0) return; _ = Task.Run(async () => { await Task.Delay(800).ConfigureAwait(false); Interlocked.Exchange(ref _saveQueued, 0); try { if (_persist) _store.Save(_state); } catch (Exception) { } }); }
    private void TryDelete() {
        try { _store.Delete(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // A stale history file must not make an explicit off/clear setting fail.
        }
    }
    /// <summary>
    /// Saves only when the state was loaded, so an unloaded empty state never overwrites the stored
    /// file.
    /// </summary>
    public void Flush() { if (_persist && _loaded) try { _store.Save(_state); } catch (Exception) { } }
    /// <summary>
    /// Saves first, then stops listening and clears the hotkey registration.
    /// </summary>
    public void Dispose() { Flush(); _window.SetClipboardListening(false); _window.SetHotkey("clipboard", null); }
}
