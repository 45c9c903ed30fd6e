using System.IO;
using System.Windows.Media.Imaging;
using IxraLin.Services.Core;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.App.Ui;

public static class ImageLoader
{
    /// <summary>
    /// A stored image (the company logo) by its stored path; null when there is none. The bytes come
    /// through FileStoreService, which on a client reads them from the server.
    /// </summary>
    public static async Task<BitmapSource?> LoadStoredAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var bytes = await App.Services.GetRequiredService<FileStoreService>().ReadAsync(path);
        if (bytes is null) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes now, so the stream can go; Freeze lets the printers use it anywhere.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
