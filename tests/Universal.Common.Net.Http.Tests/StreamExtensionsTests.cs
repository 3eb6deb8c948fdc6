/*
 * Tests the stream extensions end to end: reading a stream whole, writing requests and responses
 * to a MemoryStream and reading them back both as messages and as the exact protocol text, a
 * two-exchange conversation over a loopback TCP connection, chunked bodies, header-safe strings,
 * and malformed input. Readers signal a stream that ends before the message is complete with
 * EndOfStreamException and malformed framing with ProtocolViolationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Universal.Common.Net.Http.Extensions;
using Xunit;

namespace Universal.Common.Net.Http.Tests;

public class StreamExtensionsTests
{
    /// <summary>
    /// ASCII turns any non-ASCII character into '?', so only pure ASCII test text goes through
    /// here.
    /// </summary>
    private static MemoryStream StreamOf(string text) => new(Encoding.ASCII.GetBytes(text));

    [Fact]
    public async Task ReadsAStreamWhole()
    {
        // UTF-8 encodes é as two bytes, giving six bytes for five characters; getting "héllo" back
        // checks that the string reader decodes as UTF-8.
        byte[] bytes = Encoding.UTF8.GetBytes("h\u00e9llo");
        Assert.Equal(bytes, await new MemoryStream(bytes).ReadAsByteArrayAsync());
        Assert.Equal("h\u00e9llo", await new MemoryStream(bytes).ReadAsStringAsync());
    }

    [Fact]
    public async Task RequestRoundTrips()
    {
        HttpRequestMessage sent = new(HttpMethod.Post, "http://localhost:8080/search?q=1") { Content = new StringContent("h\u00e9llo", Encoding.UTF8, "text/plain") };
        sent.Headers.Add("X-Trace", "abc");
        MemoryStream stream = new();
        await stream.WriteHttpRequestMessageAsync(sent);
        // Latin1 maps each byte to one char, matching how protocol strings are built, so the
        // comparison at the end checks byte-for-byte fidelity.
        string written = Encoding.Latin1.GetString(stream.ToArray());

        // Writing leaves Position at the end; without rewinding the reader would see an empty
        // stream.
        stream.Position = 0;
        HttpRequestMessage read = await stream.ReadHttpRequestMessageAsync();
        Assert.Equal(HttpMethod.Post, read.Method);
        // The request line carries only "/search?q=1"; host and port come back from the Host line
        // the writer adds from the URI's authority "localhost:8080".
        Assert.Equal(new Uri("http://localhost:8080/search?q=1"), read.RequestUri);
        Assert.Equal(8080, read.RequestUri.Port);
        Assert.Equal("?q=1", read.RequestUri.Query);
        Assert.Equal("abc", read.Headers.GetValues("X-Trace").Single());
        Assert.Equal("text/plain; charset=utf-8", read.Content.Headers.ContentType.ToString());
        Assert.Equal("h\u00e9llo", await read.Content.ReadAsStringAsync());

        stream.Position = 0;
        Assert.Equal(written, await stream.ReadHttpRequestProtocolStringAsync());
    }

    [Fact]
    public async Task ResponseRoundTrips()
    {
        HttpResponseMessage sent = new(HttpStatusCode.NotFound) { ReasonPhrase = "Not Here", Content = new StringContent("gon\u00e9") };
        sent.Headers.Add("X-Trace", "abc");
        MemoryStream stream = new();
        await stream.WriteHttpResponseMessageAsync(sent);
        string written = Encoding.Latin1.GetString(stream.ToArray());

        stream.Position = 0;
        HttpResponseMessage read = await stream.ReadHttpResponseMessageAsync();
        Assert.Equal(HttpStatusCode.NotFound, read.StatusCode);
        Assert.Equal("Not Here", read.ReasonPhrase);
        Assert.Equal("abc", read.Headers.GetValues("X-Trace").Single());
        // Content-Length counts bytes, not characters: "goné" is 4 characters but 5 UTF-8 bytes.
        Assert.Equal(5, read.Content.Headers.ContentLength);
        Assert.Equal("gon\u00e9", await read.Content.ReadAsStringAsync());

        stream.Position = 0;
        Assert.Equal(written, await stream.ReadHttpResponseProtocolStringAsync());

        // A 304 carries the Content-Length of a body it never sends.
        Assert.Equal(4, (await StreamOf("HTTP/1.1 304 Not Modified\r\nContent-Length: 4\r\n\r\n").ReadHttpResponseMessageAsync()).Content.Headers.ContentLength);
    }

    /// <summary>
    /// The timeout stops the test if either side waits forever for bytes that never come.
    /// </summary>
    [Fact(Timeout = 10000)]
    public async Task SendsOverLoopback()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task server = Task.Run(async () =>
        {
            using TcpClient accepted = await listener.AcceptTcpClientAsync();
            NetworkStream stream = accepted.GetStream();
            HttpRequestMessage request = await stream.ReadHttpRequestMessageAsync();
            await stream.WriteHttpResponseMessageAsync(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.RequestUri + " " + await request.Content.ReadAsStringAsync()) });
            // The answer to a HEAD gives the Content-Length of the body it leaves out.
            await stream.ReadHttpRequestMessageAsync();
            // The empty body with ContentLength forced to 4 mimics a HEAD answer; the client must
            // not wait for those 4 bytes.
            await stream.WriteHttpResponseMessageAsync(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[0]) { Headers = { ContentLength = 4 } } });
            // Reads until the client closes its end, so this task finishes only after both
            // exchanges; without client.Close below, awaiting server would hang.
            await stream.ReadAsByteArrayAsync();
        });

        using TcpClient client = new();
        await client.ConnectAsync(IPAddress.Loopback, port);
        HttpRequestMessage sent = new(HttpMethod.Post, $"http://127.0.0.1:{port}/echo") { Content = new StringContent("ping") };
        // Both requests share one connection and are sent in the order the server reads them.
        HttpResponseMessage response = await client.GetStream().SendAsync(sent);
        HttpResponseMessage headResponse = await client.GetStream().SendAsync(new HttpRequestMessage(HttpMethod.Head, $"http://127.0.0.1:{port}/echo"));
        client.Close();
        await server;
        listener.Stop();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal($"http://127.0.0.1:{port}/echo ping", await response.Content.ReadAsStringAsync());
        // SendAsync ties the response to the very request object it sent.
        Assert.Same(sent, response.RequestMessage);
        Assert.Equal(4, headResponse.Content.Headers.ContentLength);
    }

    [Fact]
    public async Task ReadsChunkedBodies()
    {
        // Chunk sizes are hex byte counts: 5 for "hello", 6 for " world", then a 0 chunk and an
        // empty line end the body.
        const string chunks = "Transfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n";
        string request = "POST /upload HTTP/1.1\r\nHost: localhost\r\n" + chunks;
        Assert.Equal("hello world", await (await StreamOf(request).ReadHttpRequestMessageAsync()).Content.ReadAsStringAsync());
        // The protocol-string reader returns the chunked framing verbatim rather than the joined
        // body.
        Assert.Equal(request, await StreamOf(request).ReadHttpRequestProtocolStringAsync());

        string response = "HTTP/1.1 200 OK\r\n" + chunks;
        Assert.Equal("hello world", await (await StreamOf(response).ReadHttpResponseMessageAsync()).Content.ReadAsStringAsync());
        Assert.Equal(response, await StreamOf(response).ReadHttpResponseProtocolStringAsync());
    }

    [Fact]
    public void MakesHeaderSafeStrings()
    {
        // Here é and the snowman each become one underscore while the ASCII letters and space
        // stay.
        Assert.Equal("caf_ _", "caf\u00e9 \u2603".ToHttpHeaderSafeString());
    }

    /// <summary>
    /// Cases in order: no blank line after the headers (two), start lines missing the version or
    /// reason, a non-HTTP protocol, a non-numeric status, a header with no colon, a response with
    /// an empty header block, a non-hex chunk size, and a body shorter than its Content-Length.
    /// </summary>
    [Theory]
    [InlineData(false, "GET / HTTP/1.1\r\nHost: a", typeof(EndOfStreamException))]
    [InlineData(true, "HTTP/1.1 200 OK\r\nServer: a", typeof(EndOfStreamException))]
    [InlineData(false, "GET /\r\nHost: a\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(true, "HTTP/1.1 200\r\nServer: a\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(false, "GET / FTP/1.0\r\nHost: a\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(true, "HTTP/1.1 OK fine\r\nServer: a\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(false, "GET / HTTP/1.1\r\nHost\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(true, "HTTP/1.1 200 OK\r\n\r\n", typeof(ProtocolViolationException))]
    [InlineData(false, "POST / HTTP/1.1\r\nHost: a\r\nTransfer-Encoding: chunked\r\n\r\nzz\r\n", typeof(ProtocolViolationException))]
    [InlineData(true, "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nshort", typeof(ProtocolViolationException))]
    public async Task ReadersRejectBrokenMessages(bool response, string text, Type expected)
    {
        // The flag picks the response or request reader on the same text.
        await Assert.ThrowsAsync(expected, () => response ? StreamOf(text).ReadHttpResponseMessageAsync() : StreamOf(text).ReadHttpRequestMessageAsync());
    }
}
