// Part of a stand-in for the API server's telemetry endpoint, which can't be had here.
using System.Collections.Concurrent;
using System.Net;
using Google.Protobuf;

namespace TelemetryApi;

/// <summary>
/// Takes <c>POST &lt;base&gt;/telemetry/v1/logs</c> on a loopback base address, keeps and prints
/// every log record it receives, and answers with an empty export response.
/// </summary>
public sealed class TelemetryApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _logs;
    private readonly Action<ReceivedLog> _received;

    /// <param name="baseAddress">Where to listen, such as <c>http://127.0.0.1:5080/</c>.</param>
    /// <param name="received">Called with each record, as it arrives.</param>
    public TelemetryApiServer(string baseAddress, Action<ReceivedLog> received)
    {
        _logs = new Uri(new Uri(baseAddress), "telemetry/v1/logs").AbsolutePath;
        _received = received;
        _listener.Prefixes.Add(baseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Every record received so far.</summary>
    public ConcurrentQueue<ReceivedLog> Logs { get; } = new();

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception closed) when (closed is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != _logs)
                {
                    response.StatusCode = 404;
                    continue;
                }

                // The records are kept before the answer, so a sender that has its answer finds them.
                foreach (var log in ReceivedLog.Decode(await ByteString.FromStreamAsync(context.Request.InputStream)))
                {
                    Logs.Enqueue(log);
                    _received(log);
                }

                // An empty ExportLogsServiceResponse is zero bytes.
                response.ContentType = "application/x-protobuf";
                response.ContentLength64 = 0;
            }
            catch (ObjectDisposedException)
            {
                // The listener has answered this request itself, as it does a POST without a length.
            }
            catch (Exception)
            {
                // What can't be decoded is refused, and the stand-in goes on.
                response.StatusCode = 400;
            }
        }
    }
}
