using System.Net.Http;
using System.Text;

namespace Universal.Common.Net.Http.Extensions;

/// <summary>
/// Formats messages as HTTP/1.x text with one char per byte, which the stream writers send as
/// bytes.
/// </summary>
public static class HttpMessageExtensions
{
    public static string ToProtocolString(this HttpRequestMessage httpRequestMessage)
    {
        string hostLine = httpRequestMessage.Headers.Host == null ? $"Host: {httpRequestMessage.RequestUri.Authority}\r\n" : "";
        return ToProtocolString($"{httpRequestMessage.Method} {httpRequestMessage.RequestUri.PathAndQuery} HTTP/{httpRequestMessage.Version}", hostLine + httpRequestMessage.Headers, httpRequestMessage.Content);
    }

    public static string ToProtocolString(this HttpResponseMessage httpResponseMessage)
    {
        return ToProtocolString($"HTTP/{httpResponseMessage.Version} {(int)httpResponseMessage.StatusCode} {httpResponseMessage.ReasonPhrase}", httpResponseMessage.Headers.ToString(), httpResponseMessage.Content);
    }

    /// <summary>
    /// Writes the start line, the message headers, then the content headers, a blank line and the
    /// body. With null content, the text ends at the blank line.
    /// </summary>
    private static string ToProtocolString(string startLine, string headerLines, HttpContent content)
    {
        string body = "";
        if (content != null)
        {
            _ = content.Headers.ContentLength; // makes the framework compute Content-Length into the content's headers
            headerLines += content.Headers;
            body = Encoding.Latin1.GetString(content.ReadAsByteArrayAsync().GetAwaiter().GetResult()); // one char a byte, so the writers put back the same bytes
        }
        // HttpHeaders.ToString() ends lines with Environment.NewLine; the protocol and the readers want CR LF.
        return $"{startLine}\r\n{headerLines.ToHttpHeaderSafeString().ReplaceLineEndings("\r\n")}\r\n{body}";
    }
}
