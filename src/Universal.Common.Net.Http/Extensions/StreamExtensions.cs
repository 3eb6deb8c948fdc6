/*
 * Writes HttpRequestMessage and HttpResponseMessage objects to a Stream and parses them back from
 * raw HTTP/1.x bytes, so any stream, such as a socket, can carry a simple client or server
 * exchange. The writers encode the text from the message's ToProtocolString as Latin-1 and send it
 * in one write. The public readers go through two private parsers. Each parser reads the stream
 * one byte at a time up to the blank line that ends the headers, builds the message, then reads a
 * body framed by Content-Length or by chunks. Each parser returns both the message and the raw
 * text it read. Every read takes bytes off the stream, so calls must follow the order in which
 * messages arrive on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Universal.Common.Net.Http.Extensions;


public static class StreamExtensions
{
    /// <summary>
    /// Copies from the current position until the stream reports its end, so on a network stream
    /// this finishes only when the peer closes its side; the whole content is held in memory.
    /// </summary>
    public static async Task<byte[]> ReadAsByteArrayAsync(this Stream Stream)
    {
        using MemoryStream memoryStream = new();
        await Stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Decodes every remaining byte as UTF-8, whatever charset the data may declare.
    /// </summary>
    public static async Task<string> ReadAsStringAsync(this Stream Stream)
    {
        return Encoding.UTF8.GetString(await Stream.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Writes the request, then parses exactly one response from the same stream. The HEAD flag
    /// tells the parser not to wait for a body even when Content-Length is present. Setting
    /// RequestMessage afterwards lets callers see which request produced the response.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(this Stream Stream, HttpRequestMessage httpRequestMessage)
    {
        await Stream.WriteHttpRequestMessageAsync(httpRequestMessage);
        var response = (await Stream.ReadHttpResponseAsync(httpRequestMessage.Method == HttpMethod.Head)).Item1;
        response.RequestMessage = httpRequestMessage;
        return response;
    }

    public static async Task WriteHttpRequestMessageAsync(this Stream Stream, HttpRequestMessage httpRequestMessage)
    {
        // Latin-1 turns each char from 0 to 255 into exactly one byte, so for such text the byte
        // count equals the string length.
        var bytes = Encoding.Latin1.GetBytes(httpRequestMessage.ToProtocolString());
        await Stream.WriteAsync(bytes, 0, bytes.Length);

    }
    /// <summary>
    /// Uses the same single-write Latin-1 encoding as the request writer, for the server side of a
    /// connection.
    /// </summary>
    public static async Task WriteHttpResponseMessageAsync(this Stream Stream, HttpResponseMessage httpResponseMessage)
    {
        var bytes = Encoding.Latin1.GetBytes(httpResponseMessage.ToProtocolString());
        await Stream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Item1 of the parser's result is the message and Item2 the raw text. Each call parses and
    /// consumes a whole new message, so calling the message variant and then the protocol-string
    /// variant yields two different messages, not two views of one.
    /// </summary>
    public static async Task<HttpRequestMessage> ReadHttpRequestMessageAsync(this Stream Stream)
    {
        return (await Stream.ReadHttpRequestAsync().ConfigureAwait(false)).Item1;
    }

    public static async Task<string> ReadHttpRequestProtocolStringAsync(this Stream Stream)
    {
        return (await Stream.ReadHttpRequestAsync().ConfigureAwait(false)).Item2;
    }

    /// <summary>
    /// The response wrappers never set the HEAD flag, so a body announced by Content-Length is
    /// always awaited.
    /// </summary>
    public static async Task<HttpResponseMessage> ReadHttpResponseMessageAsync(this Stream Stream)
    {
        return (await Stream.ReadHttpResponseAsync().ConfigureAwait(false)).Item1;
    }

    public static async Task<string> ReadHttpResponseProtocolStringAsync(this Stream Stream)
    {
        return (await Stream.ReadHttpResponseAsync().ConfigureAwait(false)).Item2;
    }

    /// <summary>
    /// Parses one request in three phases: the header bytes up to CRLFCRLF, then the request line
    /// and header fields, then the body. The string builder collects the exact text consumed
    /// (header as ASCII, body as Latin-1), while the message receives the parsed values.
    /// </summary>
    private static async Task<(HttpRequestMessage, string)> ReadHttpRequestAsync(this Stream Stream)
    {
        StringBuilder stringBuilder = new();
        HttpRequestMessage httpRequestMessage = new();

        using (MemoryStream memoryStream = new())
        {
            bool headerComplete = false;
            while (!headerComplete)
            {
                // Reading single bytes keeps the parser from pulling body bytes off the stream
                // before the header end is known, so anything past the blank line stays unread for
                // the body phase.
                var bytesRead = Stream.ReadByte();
                byte[] potentialHeaderTerminatingBytes = new byte[4];
                if (bytesRead != -1)
                {
                    memoryStream.WriteByte((byte)bytesRead);

                    if (memoryStream.Length >= 4)
                    {
                        // Seeking back 4 and reading 4 leaves Position at Length again, so the
                        // next WriteByte appends rather than overwrites. Example: after "Host:
                        // a\r\n\r\n" the last four bytes match and the loop ends.
                        memoryStream.Position = memoryStream.Length - 4;
                        if (await memoryStream.ReadAsync(potentialHeaderTerminatingBytes, 0, 4) == 4)
                        {
                            var s = Encoding.ASCII.GetString(potentialHeaderTerminatingBytes);
                            if (s == "\r\n\r\n")
                                headerComplete = true;
                        }
                    }
                }
                else
                {
                    // Input that ends before the blank line is an error; a partial header is never
                    // parsed.
                    throw new EndOfStreamException("Unexpected end of network stream while parsing HTTP response header.");
                }
            }

            string rawheader = Encoding.ASCII.GetString(memoryStream.ToArray());
            stringBuilder.Append(rawheader);
            // Removing empty entries drops the blank lines produced by the final CRLFCRLF, so only
            // the request line and the header fields remain.
            var rawHeaderLines = rawheader.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (rawHeaderLines.Count() < 1)
                throw new ProtocolViolationException("Invalid HTTP response.");
            // The request line needs at least three space-separated tokens. The method comes first
            // and the version last, and everything between is rejoined as the path, so "GET /a b
            // HTTP/1.1" gives the path "/a b".
            var headerline = rawHeaderLines.First().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (headerline.Count() < 3)
                throw new ProtocolViolationException("Invalid HTTP request. Incorrect first line.");
            var method = headerline.First();
            var path = string.Join(" ", headerline.Skip(1).Take(headerline.Length - 2));
            var protocolinfo = headerline.Last();
            if (!protocolinfo.StartsWith("HTTP/"))
                throw new ProtocolViolationException("Invalid HTTP request. Version not found.");
            // "HTTP/1.1" becomes "1.1" and then Version 1.1.
            httpRequestMessage.Version = new Version(protocolinfo.Replace("HTTP/", ""));
            // The method is upper-cased, so "get" becomes GET.
            httpRequestMessage.Method = new HttpMethod(method.ToUpperInvariant().Trim());
            var headerlines = rawHeaderLines.Skip(1);
            // At least one header field must follow the request line, otherwise the request is
            // rejected.
            if (!headerlines.Any())
                throw new ProtocolViolationException("No sub headers.");
            foreach (var sub_headerline in headerlines)
            {
                // Only the first piece is the name; the remaining pieces are rejoined with ":", so
                // "Host: example.com:8080" keeps the value "example.com:8080".
                var header_parts = sub_headerline.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (header_parts.Count() < 2)
                    throw new ProtocolViolationException($"Invalid HTTP request. Invalid header line: {sub_headerline}.");
                string header = header_parts[0].Trim();
                string value = string.Join(":", header_parts.Skip(1)).Trim();
                // Content headers are recognised by taking the name with hyphens removed and
                // lowercased, and matching it against the HttpContentHeaders property names. For
                // example, "Content-Type" becomes "contenttype" and matches ContentType. Such
                // headers go on the content, so an empty ByteArrayContent is created just to carry
                // them.
                string sanitizedheader = header.Replace("-", "").ToLowerInvariant();
                if (typeof(System.Net.Http.Headers.HttpContentHeaders).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Select(x => x.Name.ToLowerInvariant()).Contains(sanitizedheader))
                {
                    if (httpRequestMessage.Content == null)
                        httpRequestMessage.Content = new ByteArrayContent(new byte[] { });
                    httpRequestMessage.Content.Headers.TryAddWithoutValidation(header, value);
                }
                else
                {
                    httpRequestMessage.Headers.TryAddWithoutValidation(header, value);
                }
                if (header.Equals("Host", StringComparison.InvariantCultureIgnoreCase))
                    httpRequestMessage.RequestUri = new Uri("http://" + value + path);
            }
            // contentMemoryStream receives only payload bytes, which become the message content.
            // bodyMemoryStream receives everything read from the wire, including chunk size lines
            // and CRLFs, for the raw text.
            using (MemoryStream contentMemoryStream = new())
            {
                using (MemoryStream bodyMemoryStream = new())
                {
                    int bytesRead = 0;
                    // Content-Length takes precedence over chunking. It is only visible if the
                    // header loop placed it among the content headers, which is why Content is
                    // checked first.
                    if (httpRequestMessage.Content != null && httpRequestMessage.Content.Headers.Contains("Content-Length") && httpRequestMessage.Content.Headers.ContentLength.HasValue)
                    {
                        long contentBytesRead = 0;
                        long contentLength = (long)httpRequestMessage.Content.Headers.ContentLength;
                        // Each pass asks for all remaining bytes, capped at int.MaxValue.
                        // ReadAsync may return fewer, so the loop repeats: with length 10, if the
                        // first read returns 6, the next pass asks for 4. A read of 0 before the
                        // count is reached throws.
                        for (int bytesToRead = (contentLength - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(contentLength - contentBytesRead); bytesToRead > 0; bytesToRead = (contentLength - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(contentLength - contentBytesRead))
                        {
                            byte[] buffer = new byte[bytesToRead];
                            bytesRead = await Stream.ReadAsync(buffer, 0, bytesToRead);
                            if (bytesRead > 0)
                            {
                                contentBytesRead += bytesRead;
                                await bodyMemoryStream.WriteAsync(buffer, 0, bytesRead);
                                await contentMemoryStream.WriteAsync(buffer, 0, bytesRead);
                            }
                            else
                            {
                                throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP request.");
                            }
                        }
                    }
                    else
                    {
                        // Chunked framing is used only without Content-Length, and only if the
                        // first Transfer-Encoding value is "chunked"; with neither header, no body
                        // is read at all.
                        if (httpRequestMessage.Headers.Contains("Transfer-Encoding") && httpRequestMessage.Headers.GetValues("Transfer-Encoding").First().Equals("chunked", StringComparison.InvariantCultureIgnoreCase))
                        {
                            bool bodyComplete = false;
                            while (!bodyComplete)
                            {
                                bool chunkHeaderComplete = false;
                                using (MemoryStream chunkHeaderStream = new())
                                {
                                    while (!chunkHeaderComplete)
                                    {
                                        // The chunk size line is read byte by byte until CRLF,
                                        // with the same seek-back check as the header loop.
                                        int bytesReadByte = Stream.ReadByte();
                                        byte[] potentialHeaderTerminatingBytes = new byte[2];
                                        if (bytesReadByte != -1)
                                        {
                                            chunkHeaderStream.WriteByte((byte)bytesReadByte);

                                            if (chunkHeaderStream.Length >= 2)
                                            {
                                                chunkHeaderStream.Position = chunkHeaderStream.Length - 2;
                                                if (await chunkHeaderStream.ReadAsync(potentialHeaderTerminatingBytes, 0, 2) == 2)
                                                {
                                                    var s = Encoding.ASCII.GetString(potentialHeaderTerminatingBytes);
                                                    if (s == "\r\n")
                                                    {
                                                        // The line minus its CRLF is parsed as hex into
                                                        // bytesRead, which is reused here as the chunk size,
                                                        // so "1A" gives 26. The size line is copied into the
                                                        // raw body, and a size of 0 marks the last chunk.
                                                        string hexNumber = Encoding.ASCII.GetString(chunkHeaderStream.ToArray().Take((int)chunkHeaderStream.Length - 2).ToArray());
                                                        if (int.TryParse(hexNumber, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out bytesRead))
                                                        {
                                                            chunkHeaderStream.WriteTo(bodyMemoryStream);
                                                            chunkHeaderComplete = true;
                                                            if (bytesRead == 0)
                                                                bodyComplete = true;
                                                        }
                                                        else
                                                        {
                                                            throw new ProtocolViolationException($"Chunk size must be a valid hexadecimal number, received {hexNumber}.");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A stream that ends inside a size line throws.
                                            throw new EndOfStreamException("Unexpected end of network stream while parsing HTTP request chunked content header.");
                                        }
                                    }
                                }
                                using (MemoryStream chunkStream = new())
                                {
                                    long contentBytesRead = 0;
                                    // Reads the chunk data with the same partial-read pattern as
                                    // the Content-Length loop. For the last chunk the size is 0
                                    // and this loop does not run.
                                    for (int bytesToRead = (bytesRead - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(bytesRead - contentBytesRead); bytesToRead != 0; bytesToRead = (bytesRead - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(bytesRead - contentBytesRead))
                                    {
                                        byte[] buffer = new byte[bytesToRead];
                                        int bytesReadChunk = await Stream.ReadAsync(buffer, 0, bytesToRead);
                                        if (bytesReadChunk > 0)
                                        {
                                            contentBytesRead += bytesReadChunk;
                                            await chunkStream.WriteAsync(buffer, 0, bytesReadChunk);
                                            await contentMemoryStream.WriteAsync(buffer, 0, bytesReadChunk);
                                        }
                                        else
                                        {
                                            throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP request chunked content body.");
                                        }
                                    }
                                    long terminalBytesRead = 0;
                                    // Exactly two bytes, possibly over several reads, must follow
                                    // the data. For the last chunk these are the CRLF that ends
                                    // the body.
                                    for (int bytesToRead = 2; bytesToRead > 0; bytesToRead = 2 - (int)terminalBytesRead)
                                    {
                                        byte[] buffer = new byte[bytesToRead];
                                        int bytesReadChunk = await Stream.ReadAsync(buffer, 0, bytesToRead);
                                        if (bytesReadChunk > 0)
                                        {
                                            terminalBytesRead += bytesReadChunk;
                                            await chunkStream.WriteAsync(buffer, 0, bytesReadChunk);
                                        }
                                        else
                                        {
                                            throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP request chunked content body terminator.");
                                        }
                                    }
                                    // The last two bytes of chunkStream are the two terminator
                                    // bytes; they are checked for CRLF before the chunk goes into
                                    // the raw body.
                                    byte[] bytes = chunkStream.ToArray().Skip((int)chunkStream.Length - 2).Take(2).ToArray();
                                    string s = Encoding.ASCII.GetString(bytes);
                                    if (s != "\r\n")
                                        throw new ProtocolViolationException($"Chunk must be terminated with CR LF, received {s}.");
                                    chunkStream.WriteTo(bodyMemoryStream);
                                }
                            }
                        }
                    }

                    if (bodyMemoryStream.Length > 0)
                    {
                        // Latin-1 turns each byte into one char, so binary body bytes appear
                        // one-to-one in the raw text.
                        string rawbody = Encoding.Latin1.GetString(bodyMemoryStream.ToArray());
                        stringBuilder.Append(rawbody);
                    }
                    // The decoded payload replaces the placeholder content, and the content
                    // headers saved from it are copied over. With no payload, the placeholder (if
                    // any) stays, with its headers and an empty body.
                    if (contentMemoryStream.Length > 0)
                    {
                        var requestHeaders = httpRequestMessage.Content?.Headers;
                        httpRequestMessage.Content = new ByteArrayContent(contentMemoryStream.ToArray());
                        if (requestHeaders != null)
                            foreach (KeyValuePair<string, IEnumerable<string>> header in requestHeaders)
                                httpRequestMessage.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
        }
        return (httpRequestMessage, stringBuilder.ToString());
    }

    /// <summary>
    /// Follows the request parser but reads a status line instead. When headRequest is true or the
    /// status is 304, no body is read.
    /// </summary>
    private static async Task<(HttpResponseMessage, string)> ReadHttpResponseAsync(this Stream Stream, bool headRequest = false)
    {
        StringBuilder stringBuilder = new();
        HttpResponseMessage httpResponseMessage = new();

        using (MemoryStream memoryStream = new())
        {
            bool headerComplete = false;
            while (!headerComplete)
            {
                // Header bytes are collected one at a time and the last four compared with
                // CRLFCRLF, as in the request reader, so no body bytes are consumed early.
                var bytesRead = Stream.ReadByte();
                byte[] potentialHeaderTerminatingBytes = new byte[4];
                if (bytesRead != -1)
                {
                    memoryStream.WriteByte((byte)bytesRead);

                    if (memoryStream.Length >= 4)
                    {
                        memoryStream.Position = memoryStream.Length - 4;
                        if (await memoryStream.ReadAsync(potentialHeaderTerminatingBytes, 0, 4) == 4)
                        {
                            var s = Encoding.ASCII.GetString(potentialHeaderTerminatingBytes);
                            if (s == "\r\n\r\n")
                                headerComplete = true;
                        }
                    }
                }
                else
                {
                    // A stream that ends before the blank line throws instead of yielding a
                    // partial header.
                    throw new EndOfStreamException("Unexpected end of network stream while parsing HTTP response header.");
                }
            }

            string rawheader = Encoding.ASCII.GetString(memoryStream.ToArray());
            stringBuilder.Append(rawheader);
            var rawHeaderLines = rawheader.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (rawHeaderLines.Count() < 1)
                throw new ProtocolViolationException("Invalid HTTP response.");
            // The status line has the version first and the numeric code second, and every later
            // token is rejoined as the reason phrase. "HTTP/1.1 404 Not Found" gives the reason
            // "Not Found". At least three tokens are required.
            var headerline = rawHeaderLines.First().Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (headerline.Count() < 3)
                throw new ProtocolViolationException("Invalid HTTP response. Incorrect first line.");
            var protocolinfo = headerline.First();
            var status = headerline[1];
            var reason = string.Join(" ", headerline.Skip(2));
            if (!protocolinfo.StartsWith("HTTP/"))
                throw new ProtocolViolationException("Invalid HTTP response. Version not found.");
            httpResponseMessage.Version = new Version(protocolinfo.Replace("HTTP/", ""));
            // Any integer is accepted and cast to HttpStatusCode, including codes with no named
            // member.
            if (!int.TryParse(status, out int statusCode))
                throw new ProtocolViolationException("Invalid HTTP response. Status code not valid.");
            httpResponseMessage.StatusCode = (HttpStatusCode)statusCode;
            httpResponseMessage.ReasonPhrase = reason;
            var headerlines = rawHeaderLines.Skip(1);
            // At least one header field must follow the status line.
            if (!headerlines.Any())
                throw new ProtocolViolationException("No sub headers.");
            foreach (var sub_headerline in headerlines)
            {
                var header_parts = sub_headerline.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (header_parts.Count() < 2)
                    throw new ProtocolViolationException($"Invalid HTTP response. Invalid header line: {sub_headerline}.");
                string header = header_parts[0].Trim();
                string value = string.Join(":", header_parts.Skip(1)).Trim();
                string sanitizedheader = header.Replace("-", "").ToLowerInvariant();
                // Content headers go to a placeholder ByteArrayContent and all others to the
                // response headers, matched as in the request parser. No Host handling happens
                // here.
                if (typeof(System.Net.Http.Headers.HttpContentHeaders).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Select(x => x.Name.ToLowerInvariant()).Contains(sanitizedheader))
                {
                    if (httpResponseMessage.Content == null)
                        httpResponseMessage.Content = new ByteArrayContent(new byte[] { });
                    httpResponseMessage.Content.Headers.TryAddWithoutValidation(header, value);
                }
                else
                {
                    httpResponseMessage.Headers.TryAddWithoutValidation(header, value);
                }
            }
            using (MemoryStream contentMemoryStream = new())
            {
                using (MemoryStream bodyMemoryStream = new())
                {
                    int bytesRead = 0;
                    // The answer to a HEAD, and a 304, give the headers of a body that they never send.
                    bool noBody = headRequest || httpResponseMessage.StatusCode == HttpStatusCode.NotModified;
                    // Content-Length is honoured only when a body is expected. Otherwise control
                    // falls to the else branch, where noBody also blocks chunked reading.
                    if (!noBody && httpResponseMessage.Content != null && httpResponseMessage.Content.Headers.Contains("Content-Length") && httpResponseMessage.Content.Headers.ContentLength.HasValue)
                    {
                        long contentBytesRead = 0;
                        long contentLength = (long)httpResponseMessage.Content.Headers.ContentLength;
                        // Uses the same partial-read loop as the request parser: all remaining
                        // bytes, capped at int.MaxValue per pass, and a read of 0 before the end
                        // throws.
                        for (int bytesToRead = (contentLength - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(contentLength - contentBytesRead); bytesToRead > 0; bytesToRead = (contentLength - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(contentLength - contentBytesRead))
                        {
                            byte[] buffer = new byte[bytesToRead];
                            bytesRead = await Stream.ReadAsync(buffer, 0, bytesToRead);
                            if (bytesRead > 0)
                            {
                                contentBytesRead += bytesRead;
                                await bodyMemoryStream.WriteAsync(buffer, 0, bytesRead);
                                await contentMemoryStream.WriteAsync(buffer, 0, bytesRead);
                            }
                            else
                            {
                                throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP response.");
                            }
                        }
                    }
                    else
                    {
                        // With noBody false, chunked framing is read when the first
                        // Transfer-Encoding value is "chunked". A response with neither header
                        // gets no body read.
                        if (!noBody && httpResponseMessage.Headers.Contains("Transfer-Encoding") && httpResponseMessage.Headers.GetValues("Transfer-Encoding").First().Equals("chunked", StringComparison.InvariantCultureIgnoreCase))
                        {
                            bool bodyComplete = false;
                            while (!bodyComplete)
                            {
                                bool chunkHeaderComplete = false;
                                using (MemoryStream chunkHeaderStream = new())
                                {
                                    while (!chunkHeaderComplete)
                                    {
                                        int bytesReadByte = Stream.ReadByte();
                                        byte[] potentialHeaderTerminatingBytes = new byte[2];
                                        if (bytesReadByte != -1)
                                        {
                                            chunkHeaderStream.WriteByte((byte)bytesReadByte);

                                            if (chunkHeaderStream.Length >= 2)
                                            {
                                                chunkHeaderStream.Position = chunkHeaderStream.Length - 2;
                                                if (await chunkHeaderStream.ReadAsync(potentialHeaderTerminatingBytes, 0, 2) == 2)
                                                {
                                                    var s = Encoding.ASCII.GetString(potentialHeaderTerminatingBytes);
                                                    if (s == "\r\n")
                                                    {
                                                        // The hex chunk size goes into bytesRead. A size of
                                                        // 0 ends the body once its trailing CRLF has been
                                                        // read below.
                                                        string hexNumber = Encoding.ASCII.GetString(chunkHeaderStream.ToArray().Take((int)chunkHeaderStream.Length - 2).ToArray());
                                                        if (int.TryParse(hexNumber, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out bytesRead))
                                                        {
                                                            chunkHeaderStream.WriteTo(bodyMemoryStream);
                                                            chunkHeaderComplete = true;
                                                            if (bytesRead == 0)
                                                                bodyComplete = true;
                                                        }
                                                        else
                                                        {
                                                            throw new ProtocolViolationException($"Chunk size must be a valid hexadecimal number, received {hexNumber}.");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            throw new EndOfStreamException("Unexpected end of network stream while parsing HTTP response chunked content header.");
                                        }
                                    }
                                }
                                using (MemoryStream chunkStream = new())
                                {
                                    long contentBytesRead = 0;
                                    // Chunk data is written to both buffers; the payload buffer
                                    // ends up holding the decoded content.
                                    for (int bytesToRead = (bytesRead - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(bytesRead - contentBytesRead); bytesToRead != 0; bytesToRead = (bytesRead - contentBytesRead) > Int32.MaxValue ? Int32.MaxValue : (int)(bytesRead - contentBytesRead))
                                    {
                                        byte[] buffer = new byte[bytesToRead];
                                        int bytesReadChunk = await Stream.ReadAsync(buffer, 0, bytesToRead);
                                        if (bytesReadChunk > 0)
                                        {
                                            contentBytesRead += bytesReadChunk;
                                            await chunkStream.WriteAsync(buffer, 0, bytesReadChunk);
                                            await contentMemoryStream.WriteAsync(buffer, 0, bytesReadChunk);
                                        }
                                        else
                                        {
                                            throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP response chunked content body.");
                                        }
                                    }
                                    long terminalBytesRead = 0;
                                    // Exactly two terminator bytes follow each chunk and are
                                    // checked for CRLF just below.
                                    for (int bytesToRead = 2; bytesToRead > 0; bytesToRead = 2 - (int)terminalBytesRead)
                                    {
                                        byte[] buffer = new byte[bytesToRead];
                                        int bytesReadChunk = await Stream.ReadAsync(buffer, 0, bytesToRead);
                                        if (bytesReadChunk > 0)
                                        {
                                            terminalBytesRead += bytesReadChunk;
                                            await chunkStream.WriteAsync(buffer, 0, bytesReadChunk);
                                        }
                                        else
                                        {
                                            throw new ProtocolViolationException("Unexpected end of network stream while parsing HTTP response chunked content body terminator.");
                                        }
                                    }
                                    byte[] bytes = chunkStream.ToArray().Skip((int)chunkStream.Length - 2).Take(2).ToArray();
                                    string s = Encoding.ASCII.GetString(bytes);
                                    if (s != "\r\n")
                                        throw new ProtocolViolationException($"Chunk must be terminated with CR LF, received {s}.");
                                    chunkStream.WriteTo(bodyMemoryStream);
                                }
                            }
                        }
                    }
                    if (bodyMemoryStream.Length > 0)
                    {
                        // Latin-1 keeps body bytes one-to-one in the raw text.
                        string rawbody = Encoding.Latin1.GetString(bodyMemoryStream.ToArray());
                        stringBuilder.Append(rawbody);
                    }
                    // The decoded payload replaces the placeholder and keeps its content headers.
                    // A response with no body keeps the placeholder or null content.
                    if (contentMemoryStream.Length > 0)
                    {
                        var responseHeaders = httpResponseMessage.Content?.Headers;
                        httpResponseMessage.Content = new ByteArrayContent(contentMemoryStream.ToArray());
                        if (responseHeaders != null)
                            foreach (KeyValuePair<string, IEnumerable<string>> header in responseHeaders)
                                httpResponseMessage.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
        }
        // Item1 is the parsed response and Item2 the raw header and body text.
        return (httpResponseMessage, stringBuilder.ToString());
    }
}
