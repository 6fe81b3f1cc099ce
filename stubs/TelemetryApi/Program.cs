// A stand-in for the API server's telemetry endpoint, which can't be had here.
// Usage: dotnet run --project stubs/TelemetryApi -- http://127.0.0.1:5080/
using TelemetryApi;

using var server = new TelemetryApiServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/", log => Console.WriteLine(log));
Console.WriteLine("Listening; Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
