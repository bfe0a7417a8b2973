// Stand-in for the outside library HttpInstruments. Its only callers aim at the game backend's hosts, so each request is
// handed to the backend's in-process stand-in by its path: nothing leaves the machine.
using QuabeVio.Shared.API;

namespace QuabeVio.HttpInstruments;

public static class HttpMarshal
{
    public static Task<string> PostString(string url, string body, Dictionary<string, string> headers) =>
        Task.FromResult(Backend.Post(new Uri(url).AbsolutePath, body, headers));

    /// <summary>Writes the file at url to destPath, reporting progress 0..100; throws with "404" when there is none.</summary>
    public static async Task GetFile(string url, string destPath, Dictionary<string, string> headers, Action<double> progress)
    {
        progress?.Invoke(0);
        var content = Backend.Get(new Uri(url).PathAndQuery)
            ?? throw new HttpRequestException("404 Not Found: " + url, null, System.Net.HttpStatusCode.NotFound);
        var folder = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(destPath, content);
        progress?.Invoke(100);
    }
}
