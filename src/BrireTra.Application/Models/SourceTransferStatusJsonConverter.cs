using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireTra.Application.Models;

/// <summary>
/// Writes and reads <see cref="SourceTransferStatus"/> as "success" / "failed".
/// </summary>
public sealed class SourceTransferStatusJsonConverter : JsonConverter<SourceTransferStatus>
{
    public override SourceTransferStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.GetString() switch
        {
            "success" => SourceTransferStatus.Success,
            "failed" => SourceTransferStatus.Failed,
            var value => throw new JsonException($"Unknown source transfer status '{value}'.")
        };
    }

    public override void Write(Utf8JsonWriter writer, SourceTransferStatus value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value == SourceTransferStatus.Success ? "success" : "failed");
    }
}
