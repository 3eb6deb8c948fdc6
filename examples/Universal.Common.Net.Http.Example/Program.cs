using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Universal.Common.Net.Http.Extensions;

// One request and its answer over loopback TCP: the listener's side reads the request with the library
// and answers with a body made from it; the client's side sends a POST with SendAsync and prints what came back.
TcpListener listener = new(IPAddress.Loopback, 0);
listener.Start();
// Port 0 lets the OS pick a free port, so the real port can only be read after Start.
int port = ((IPEndPoint)listener.LocalEndpoint).Port;

Task server = Task.Run(async () =>
{
    using TcpClient accepted = await listener.AcceptTcpClientAsync();
    NetworkStream stream = accepted.GetStream();
    HttpRequestMessage request = await stream.ReadHttpRequestMessageAsync();
    // A request read without a body has null Content, and the echo then ends in an empty body.
    string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
    await stream.WriteHttpResponseMessageAsync(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"{request.Method} {request.RequestUri} {body}") });
});

using TcpClient client = new();
// Start has already run, so the connection can queue before the server task reaches
// AcceptTcpClientAsync.
await client.ConnectAsync(IPAddress.Loopback, port);
string text = args.Length > 0 ? string.Join(" ", args) : "hello over loopback";
HttpResponseMessage response = await client.GetStream().SendAsync(new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/echo") { Content = new StringContent(text) });
// Awaiting here rethrows anything the listener's side threw, before the listener is stopped.
await server;
listener.Stop();

Console.WriteLine($"HTTP/{response.Version} {(int)response.StatusCode} {response.ReasonPhrase}");
Console.WriteLine(await response.Content.ReadAsStringAsync());
