using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;

namespace bosxixi.Toolkit;

/// <summary>
/// Runs its action once, on the first Dispose.
/// </summary>
public class SafeDisposableAction : IDisposable
{
    private Action? _onDispose;

    public SafeDisposableAction(Action onDispose)
    {
        _onDispose = onDispose;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}

public static class ToolkitExtensions
{
    private static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

    /// <summary>
    /// JSON text of the object. escapeDouble escapes the double quotes of the result, so it can
    /// stand inside another quoted string.
    /// </summary>
    public static string ToJSONString(this object obj, bool indent = false, bool escapeDouble = false)
    {
        var json = JsonConvert.SerializeObject(obj, indent ? Formatting.Indented : Formatting.None);
        return escapeDouble ? json.Replace("\"", "\\\"") : json;
    }

    /// <summary>
    /// The object that the JSON text holds; the template only names the type (anonymous types).
    /// </summary>
    public static T FromJSONObject<T>(this string json, T anonymousTypeTemplate = default!)
    {
        return JsonConvert.DeserializeObject<T>(json)!;
    }

    public static T? TryFromJSONObject<T>(this string json)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static JObject? TryFromJObject(this string json)
    {
        try
        {
            return JObject.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool IsEqualToInsensitive(this string? a, string b)
    {
        return a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetMD5String(this Stream stream)
    {
        return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A hash of the text that is the same in every process (FNV-1a over UTF-8).
    /// </summary>
    public static int GetStringStableHashCode(this string s)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                hash = (hash ^ b) * 16777619;
            }

            return hash;
        }
    }

    public static T[] AsArrayEX<T>(this T item) => new[] { item };

    public static string IfEmptyUse(this string? s, string fallback) => string.IsNullOrEmpty(s) ? fallback : s;

    /// <summary>
    /// Whether a file name or an extension names a picture.
    /// </summary>
    public static bool IsPictureType(this string nameOrExtension)
    {
        var extension = Path.GetExtension(nameOrExtension);
        return PictureExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    public static void SetClipboard(this string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    /// <summary>
    /// The app's text for a resource key (Strings/en/Resources.resw).
    /// </summary>
    public static string Translate(this string resourceKey)
    {
        return ResourceLoader.GetForViewIndependentUse().GetString(resourceKey);
    }
}
