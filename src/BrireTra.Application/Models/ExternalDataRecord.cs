using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireTra.Application.Models;

/// <summary>
/// One business row produced by an importer. The <see cref="Payload"/> is
/// intentionally untyped JSON so each datasource can evolve its own schema
/// without touching the application core.
/// </summary>
/// <param name="RecordType">logical type used by cybevio planners to map records into mechanical actions</param>
/// <param name="Payload">opaque per-datasource JSON body, owner controls the schema</param>
/// <param name="SchemaVersion">importer-controlled schema version inside the <paramref name="Payload"/>, defaults to <c>"1.0"</c></param>
public sealed record ExternalDataRecord
{
    public ExternalDataRecord(string recordType, JsonElement payload, string schemaVersion = "1.0")
    {
        // Blank type or version is rejected at construction, so every record carries usable
        // routing and schema values.
        ArgumentException.ThrowIfNullOrWhiteSpace(recordType);
        ArgumentException.ThrowIfNullOrWhiteSpace(schemaVersion);
        RecordType = recordType;
        SchemaVersion = schemaVersion;
        // Clone detaches the element from its source JsonDocument, so the record stays readable
        // after the importer disposes that document.
        Payload = payload.Clone();
    }

    /// <summary>
    /// Property names are pinned so serialized records keep these camel-case keys regardless of
    /// serializer naming policy.
    /// </summary>
    [JsonPropertyName("recordType")]
    public string RecordType { get; }

    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; }

    [JsonPropertyName("payload")]
    public JsonElement Payload { get; }
}
