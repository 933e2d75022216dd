/*
 * Produces a PNG file path for the foreground window's icon at 64 DIP scaled to the caller's DPI.
 * Lookups pass through three layers. The first is a memo of the last window object and DPI. The
 * second is an in-memory map from a key made of executable or process name and pixel size to a
 * file path. The third is a disk cache whose file name is the SHA-256 hex of that key. On a miss,
 * ResolveIconPath tries a fixed chain of icon sources and stops at the first that saves. Each
 * helper that receives an icon handle takes ownership of it, and every file is written through a
 * temporary file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Foreground;

/// <summary>
/// Provides a cached 64 DIP shell icon for the current foreground window.
/// </summary>
public sealed class WindowsIconService
{
    /// <summary>
    /// Once the map holds 128 entries, it is cleared completely before the next insert instead of
    /// evicting entries one at a time.
    /// </summary>
    private const int MaxResolvedEntries = 128;

    private readonly ILogger _logger;
    private readonly Dictionary<string, string> _resolved = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _cacheDirectory;
    /// <summary>
    /// The memo fields are read and written under the _resolved lock, which also guards the map.
    /// </summary>
    private ActiveWindowInfo? _lastWindow;
    private uint _lastDpi;
    private string? _lastPath;

    public WindowsIconService(ILogger logger)
    {
        _logger = logger;
        _cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jaltatec",
            "Icons");

        // The cache folder is created once here, so later saves assume that it exists.
        Directory.CreateDirectory(_cacheDirectory);
    }

    /// <summary>
    /// Returns a PNG path for the window's executable icon.
    /// </summary>
    public string? GetIconPath(ActiveWindowInfo? window, uint dpi)
    {
        if (window is null)
        {
            return null;
        }

        lock (_resolved)
        {
            // The memo matches on object identity: an equal but distinct ActiveWindowInfo instance
            // misses and goes on to Lookup.
            if (ReferenceEquals(window, _lastWindow) && dpi == _lastDpi && _lastPath is not null)
            {
                return _lastPath;
            }
        }

        // Resolution runs outside the lock, so two threads can resolve the same key at once; each
        // writes its own temporary file before moving it into place.
        string? path = Lookup(window, dpi);
        lock (_resolved)
        {
            _lastWindow = window;
            _lastDpi = dpi;
            // A null result is also memoized, so the same window at the same DPI is not retried
            // until the window or DPI changes.
            _lastPath = path;
        }
        return path;
    }

    private string? Lookup(ActiveWindowInfo window, uint dpi)
    {
        int targetSize = GetTargetIconPixelSize(dpi);
        // ProcessName stands in when ExecutablePath is null; the "v2" prefix is part of the key
        // and therefore of the disk file name.
        string cacheKey = $"v2|{window.ExecutablePath ?? window.ProcessName}|{targetSize}";

        lock (_resolved)
        {
            // A cached path whose file has since been deleted is treated as a miss and resolved
            // again.
            if (_resolved.TryGetValue(cacheKey, out string? cached) && File.Exists(cached))
            {
                return cached;
            }
        }

        string? resolved = ResolveIconPath(window, targetSize, cacheKey);

        // Failures are not stored in the map, so a later Lookup for the same key retries.
        if (resolved is not null)
        {
            lock (_resolved)
            {
                if (_resolved.Count >= MaxResolvedEntries)
                {
                    _resolved.Clear();
                }

                _resolved[cacheKey] = resolved;
            }
        }

        return resolved;
    }

    private static int GetTargetIconPixelSize(uint dpi)
    {
        // Resolve 64 DIP at the current DPI, rounded up to a standard shell icon size.
        uint effectiveDpi = dpi < User32.DefaultDpi ? User32.DefaultDpi : dpi;
        // At DefaultDpi or below the raw size is 64. At 1.5 times DefaultDpi it is 96, and at 2
        // times it is 128. At 2.5 times it is 160, which falls through to 256.
        int rawSize = (int)Math.Ceiling(64.0 * effectiveDpi / User32.DefaultDpi);
        return rawSize switch
        {
            <= 64 => 64,
            <= 96 => 96,
            <= 128 => 128,
            _ => 256,
        };
    }

    private string? ResolveIconPath(ActiveWindowInfo window, int targetSize, string cacheKey)
    {
        string cachedPath = Path.Combine(
            _cacheDirectory,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey))) + ".png");

        // An existing PNG on disk is reused without checking which source produced it.
        if (File.Exists(cachedPath))
        {
            return cachedPath;
        }

        try
        {
            string fallbackPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // A blank executable path or ApplicationFrameHost.exe takes the first chain, which
            // accepts a class icon of any size first.
            bool isCompositorHost = string.IsNullOrWhiteSpace(window.ExecutablePath) ||
                string.Equals(Path.GetFileName(window.ExecutablePath), "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);

            // Each || short-circuits, so later sources run only after every earlier one returns
            // false. The app's own Assets\AppIcon.ico is the last resort.
            bool saved = isCompositorHost
                ? TrySaveClassIcon(window.Handle, cachedPath, 0)
                    || TrySaveIconFromFile(window.ExecutablePath, targetSize, cachedPath)
                    || TrySaveAssociatedIcon(window.ExecutablePath, cachedPath)
                    || TrySaveIconFromFile(fallbackPath, targetSize, cachedPath)
                : TrySaveClassIcon(window.Handle, cachedPath, targetSize)
                    || TrySaveIconFromFile(window.ExecutablePath, targetSize, cachedPath)
                    || TrySaveClassIcon(window.Handle, cachedPath, 0)
                    || TrySaveAssociatedIcon(window.ExecutablePath, cachedPath)
                    || TrySaveIconFromFile(fallbackPath, targetSize, cachedPath);

            if (saved)
            {
                return cachedPath;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the chain is logged at debug level, and the method returns null
            // instead of throwing.
            _logger.Debug($"Could not cache icon for {window.ProcessName}: {ex.Message}");
        }

        return null;
    }

    private static bool TrySaveClassIcon(nint hwnd, string path, int minPixelSize)
    {
        if (hwnd == 0)
        {
            return false;
        }

        // GCLP_HICON (-14), falling back to GCLP_HICONSM (-34).
        nint classIcon = User32.GetClassLongPtr(hwnd, -14);
        if (classIcon == 0)
        {
            classIcon = User32.GetClassLongPtr(hwnd, -34);
        }

        if (classIcon == 0)
        {
            return false;
        }

        // The window retains ownership; copy before transferring and destroying the copy.
        nint iconHandle = User32.CopyIcon(classIcon);
        if (iconHandle == 0)
        {
            return false;
        }

        // A minPixelSize of 0 turns off the size check; otherwise an icon narrower than the target
        // is destroyed here because ownership never passed on.
        if (minPixelSize > 0 && GetIconPixelWidth(iconHandle) < minPixelSize)
        {
            User32.DestroyIcon(iconHandle);
            return false;
        }

        // TrySaveIcon now owns the copied handle and destroys it.
        return TrySaveIcon(iconHandle, path);
    }

    private static bool TrySaveIconFromFile(string? filePath, int targetSize, string path)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        // For .ico files, LoadImage is asked for the target size; if it fails, the method falls
        // through to PrivateExtractIcons like any other file.
        if (filePath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
        {
            nint iconHandle = User32.LoadImage(
                0,
                filePath,
                User32.ImageIcon,
                targetSize,
                targetSize,
                User32.LoadImageLoadFromFile);
            if (iconHandle != 0)
            {
                return TrySaveIcon(iconHandle, path);
            }
        }

        nint[] iconHandles = new nint[1];
        uint[] iconIds = new uint[1];
        // Requests a single icon (index 0) at the target size.
        uint extracted = User32.PrivateExtractIcons(
            filePath,
            0,
            targetSize,
            targetSize,
            iconHandles,
            iconIds,
            1,
            0);

        // Both 0 and uint.MaxValue count as failure, and a null handle is rejected before it is
        // saved.
        return extracted != 0 && extracted != uint.MaxValue && iconHandles[0] != 0 && TrySaveIcon(iconHandles[0], path);
    }

    private static bool TrySaveAssociatedIcon(string? executablePath, string path)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return false;
        }

        using Icon? icon = Icon.ExtractAssociatedIcon(executablePath);
        return icon is not null && TrySaveIcon(icon, path);
    }

    private static int GetIconPixelWidth(nint iconHandle)
    {
        if (!User32.GetIconInfo(iconHandle, out var info))
        {
            return 0;
        }

        try
        {
            // The color bitmap is measured when present, and the mask bitmap otherwise.
            nint bitmapHandle = info.HbmColor != 0 ? info.HbmColor : info.HbmMask;
            return bitmapHandle != 0
                && User32.GetObjectBitmap(bitmapHandle, Marshal.SizeOf<User32.BitmapObject>(), out var bitmap) != 0
                    ? bitmap.BmWidth
                    : 0;
        }
        finally
        {
            // GetIconInfo hands back bitmaps that the caller must delete, so both are freed even
            // when the width is read successfully.
            if (info.HbmColor != 0)
            {
                User32.DeleteObject(info.HbmColor);
            }

            if (info.HbmMask != 0)
            {
                User32.DeleteObject(info.HbmMask);
            }
        }
    }

    /// <summary>
    /// Destroys iconHandle in the finally on every path, whether the save succeeded, returned false
    /// or threw.
    /// </summary>
    private static bool TrySaveIcon(nint iconHandle, string path)
    {
        if (iconHandle == 0)
        {
            return false;
        }

        try
        {
            // Prefer exact 32bpp export before falling back to Icon.ToBitmap.
            if (TrySaveIcon32bpp(iconHandle, path))
            {
                return true;
            }

            using Icon icon = Icon.FromHandle(iconHandle);
            return TrySaveIcon(icon, path);
        }
        finally
        {
            User32.DestroyIcon(iconHandle);
        }
    }

    /// <summary>
    /// Copies the icon's 32-bit color bitmap pixels directly into an ARGB Bitmap. It returns false
    /// when the icon has no color bitmap, is not 32 bpp, or carries no alpha, so that the caller
    /// can fall back to Icon.ToBitmap.
    /// </summary>
    private static bool TrySaveIcon32bpp(nint iconHandle, string path)
    {
        if (!User32.GetIconInfo(iconHandle, out var info))
        {
            return false;
        }

        try
        {
            if (info.HbmColor == 0)
            {
                return false;
            }

            if (User32.GetObjectBitmap(
                    info.HbmColor,
                    Marshal.SizeOf<User32.BitmapObject>(),
                    out var bitmap) == 0
                || bitmap.BmBitsPixel != 32
                || bitmap.BmWidth <= 0
                || bitmap.BmHeight <= 0)
            {
                return false;
            }

            int width = bitmap.BmWidth;
            int height = bitmap.BmHeight;
            // Rows are packed at 4 bytes per pixel, so a 64x64 icon needs a stride of 256 and
            // 16384 bytes in all.
            int sourceStride = width * 4;
            byte[] pixels = new byte[sourceStride * height];
            User32.BitmapInfo bitmapInfo = new()
            {
                BmiHeader = new User32.BitmapInfoHeader
                {
                    BiSize = (uint)Marshal.SizeOf<User32.BitmapInfoHeader>(),
                    BiWidth = width,
                    BiHeight = -height,
                    BiPlanes = 1,
                    BiBitCount = 32,
                    BiCompression = User32.BiRgb,
                },
            };

            nint deviceContext = User32.CreateCompatibleDC(0);
            if (deviceContext == 0)
            {
                return false;
            }

            try
            {
                int copied = User32.GetDIBits(
                    deviceContext,
                    info.HbmColor,
                    0,
                    (uint)height,
                    pixels,
                    ref bitmapInfo,
                    User32.DibRgbColors);
                if (copied == 0)
                {
                    return false;
                }
            }
            finally
            {
                User32.DeleteDC(deviceContext);
            }

            // Skip 32bpp bitmaps whose alpha channel is entirely empty.
            bool hasAlpha = false;
            // Bytes 3, 7, 11 and so on are the alpha channel of each 4-byte pixel, and the scan
            // stops at the first nonzero one.
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0)
                {
                    hasAlpha = true;
                    break;
                }
            }

            if (!hasAlpha)
            {
                return false;
            }

            using Bitmap output = new(width, height, PixelFormat.Format32bppArgb);
            BitmapData? data = null;
            try
            {
                data = output.LockBits(
                    new Rectangle(0, 0, width, height),
                    ImageLockMode.WriteOnly,
                    PixelFormat.Format32bppArgb);
                // The whole buffer is copied at once when strides match; otherwise it is copied
                // row by row at the Bitmap's own stride.
                if (data.Stride == sourceStride)
                {
                    Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(pixels, y * sourceStride, IntPtr.Add(data.Scan0, y * data.Stride), sourceStride);
                    }
                }
            }
            finally
            {
                if (data is not null)
                {
                    output.UnlockBits(data);
                }
            }

            SaveBitmapAtomically(output, path);
            return true;
        }
        finally
        {
            if (info.HbmColor != 0)
            {
                User32.DeleteObject(info.HbmColor);
            }

            if (info.HbmMask != 0)
            {
                User32.DeleteObject(info.HbmMask);
            }
        }
    }

    private static bool TrySaveIcon(Icon icon, string path)
    {
        using Bitmap bitmap = icon.ToBitmap();
        SaveBitmapAtomically(bitmap, path);
        return true;
    }

    private static void SaveBitmapAtomically(Bitmap bitmap, string path)
    {
        // The GUID suffix gives each writer its own temporary file, and Move with overwrite set
        // replaces any existing PNG.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            bitmap.Save(temporaryPath, ImageFormat.Png);
            File.Move(temporaryPath, path, true);
        }
        catch
        {
            try
            {
                // Cleanup errors are ignored so that the original save or move exception is the
                // one that is rethrown.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }

            throw;
        }
    }
}
