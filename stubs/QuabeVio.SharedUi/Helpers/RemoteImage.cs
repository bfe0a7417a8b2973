// Stand-in for QuabeVio.SharedUi's remote image helper: shows an http(s) or file picture in an Image, never throwing.
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QuabeVio.SharedUi.Helpers;

public static class RemoteImage
{
    /// <summary>Starts loading url into image. A missing, malformed or unreachable address leaves the image empty.</summary>
    public static void SetSource(Image image, string url)
    {
        image.Source = null;
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "file"))
            return;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DownloadFailed += (_, _) => image.Source = null;
            bitmap.DecodeFailed += (_, _) => image.Source = null;
            bitmap.EndInit();
            image.Source = bitmap;
        }
        catch
        {
            image.Source = null;
        }
    }
}
