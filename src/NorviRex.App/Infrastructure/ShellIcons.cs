using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorviRex.App.Infrastructure;

/// <summary>A file's own icon at a given size, frozen so it can be built off the UI thread.</summary>
public static class ShellIcons
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, out nint icon, out uint id, uint count, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>Null when there is no file or it holds no icon.</summary>
    public static Task<ImageSource?> GetAsync(string? path, int size)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return Task.FromResult<ImageSource?>(null);

        return Task.Run<ImageSource?>(() =>
        {
            if (PrivateExtractIcons(path, 0, size, size, out nint icon, out _, 1, 0) == 0 || icon == 0)
                return null;
            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally
            {
                DestroyIcon(icon);
            }
        });
    }
}
