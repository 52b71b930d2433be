using System.Text;

namespace bosxixi.ScorpioPlayer.Core;

/// <summary>
/// HTTP helpers. A server that doesn't answer, or answers with an error, gives an empty string.
/// </summary>
public static class Extension
{
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

    public static async Task<string> GetUrlStringAsync(string url)
    {
        try
        {
            using var cancel = new CancellationTokenSource(DefaultTimeout);
            using var response = await Client.GetAsync(url, cancel.Token);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancel.Token) : string.Empty;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or InvalidOperationException or UriFormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// POSTs the body as JSON, or the given content. throwOnError rethrows what would otherwise
    /// give an empty string. A cancelled token ends the request as the timeout does.
    /// </summary>
    public static async Task<string> PostUrlStringAsync(string url, string body, bool throwOnError = false,
        TimeSpan? timeout = null, HttpContent? content = null, CancellationToken token = default)
    {
        try
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            cancel.CancelAfter(timeout ?? DefaultTimeout);
            using var response = await Client.PostAsync(url,
                content ?? new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json"), cancel.Token);
            if (throwOnError)
            {
                response.EnsureSuccessStatusCode();
            }

            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancel.Token) : string.Empty;
        }
        catch (Exception e) when (!throwOnError && e is HttpRequestException or OperationCanceledException or InvalidOperationException or UriFormatException)
        {
            return string.Empty;
        }
    }
}
