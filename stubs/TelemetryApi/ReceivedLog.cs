// Part of a stand-in for the API server's telemetry endpoint, which can't be had here.
using System.Globalization;
using Google.Protobuf;

namespace TelemetryApi;

/// <summary>One log record the stand-in received, with the attributes of its resource.</summary>
public sealed record ReceivedLog(string Severity, string Body, IReadOnlyDictionary<string, string> Resource, IReadOnlyDictionary<string, string> Attributes)
{
    private static readonly string[] SeverityNames = ["UNSPECIFIED", "TRACE", "DEBUG", "INFO", "WARN", "ERROR", "FATAL"];

    /// <summary>The line the stand-in prints for the record.</summary>
    public override string ToString() =>
        $"{Severity} \"{Body}\" resource{{{Join(Resource)}}} attributes{{{Join(Attributes)}}}";

    /// <summary>
    /// Decodes the log records of an OTLP <c>ExportLogsServiceRequest</c>, with the field numbers
    /// of the OTLP specification.
    /// </summary>
    public static IReadOnlyList<ReceivedLog> Decode(ByteString request)
    {
        var logs = new List<ReceivedLog>();
        // ExportLogsServiceRequest.resource_logs = 1
        foreach (var resourceLogs in Messages(request, 1))
        {
            // ResourceLogs.resource = 1, Resource.attributes = 1
            var resource = AttributesOf(Messages(resourceLogs, 1).SelectMany(found => Messages(found, 1)));
            // ResourceLogs.scope_logs = 2, ScopeLogs.log_records = 2
            foreach (var record in Messages(resourceLogs, 2).SelectMany(scope => Messages(scope, 2)))
            {
                var fields = Fields(record).ToList();
                // LogRecord.severity_number = 2, body = 5, attributes = 6
                var number = fields.Where(field => field.Number == 2).Select(field => (int)(ulong)field.Value).FirstOrDefault();
                var body = fields.Where(field => field.Number == 5).Select(field => Value((ByteString)field.Value)).FirstOrDefault() ?? "";
                var attributes = AttributesOf(fields.Where(field => field.Number == 6).Select(field => (ByteString)field.Value));
                logs.Add(new ReceivedLog(SeverityNames[number <= 0 ? 0 : Math.Min((number - 1) / 4 + 1, 6)], body, resource, attributes));
            }
        }

        return logs;
    }

    private static string Join(IReadOnlyDictionary<string, string> attributes) =>
        string.Join(", ", attributes.Select(attribute => $"{attribute.Key}={attribute.Value.ReplaceLineEndings("\\n")}"));

    /// <summary>KeyValue.key = 1, value = 2.</summary>
    private static Dictionary<string, string> AttributesOf(IEnumerable<ByteString> keyValues) =>
        keyValues.Select(Fields).Select(fields => fields.ToList()).ToDictionary(
            fields => fields.Where(field => field.Number == 1).Select(field => ((ByteString)field.Value).ToStringUtf8()).First(),
            fields => fields.Where(field => field.Number == 2).Select(field => Value((ByteString)field.Value)).FirstOrDefault() ?? "");

    /// <summary>AnyValue's string_value = 1, bool_value = 2, int_value = 3 and double_value = 4.</summary>
    private static string Value(ByteString any) => Fields(any).Select(field => field switch
    {
        (1, ByteString text) => text.ToStringUtf8(),
        (2, ulong flag) => flag != 0 ? "true" : "false",
        (3, ulong integer) => ((long)integer).ToString(CultureInfo.InvariantCulture),
        (4, ulong real) => BitConverter.UInt64BitsToDouble(real).ToString(CultureInfo.InvariantCulture),
        _ => $"(field {field.Number})",
    }).FirstOrDefault() ?? "";

    private static IEnumerable<ByteString> Messages(ByteString message, int number) =>
        Fields(message).Where(field => field.Number == number).Select(field => (ByteString)field.Value);

    /// <summary>Every field of a message, in order: a number, and a varint or fixed value as <see cref="ulong"/>, or a length-delimited one as <see cref="ByteString"/>.</summary>
    private static IEnumerable<(int Number, object Value)> Fields(ByteString message)
    {
        var input = message.CreateCodedInput();
        for (var tag = input.ReadTag(); tag != 0; tag = input.ReadTag())
        {
            yield return (WireFormat.GetTagFieldNumber(tag), WireFormat.GetTagWireType(tag) switch
            {
                WireFormat.WireType.Varint => input.ReadUInt64(),
                WireFormat.WireType.Fixed64 => input.ReadFixed64(),
                WireFormat.WireType.Fixed32 => (ulong)input.ReadFixed32(),
                WireFormat.WireType.LengthDelimited => input.ReadBytes(),
                var other => throw new InvalidDataException($"Wire type {other} is not in OTLP."),
            });
        }
    }
}
