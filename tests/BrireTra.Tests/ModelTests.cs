/*
 * Checks that an upload request survives a JSON round trip with web defaults and lowercase status
 * names. Also checks how ExternalServiceFailure turns HTTP status codes and exceptions into a
 * ServiceFailureKind. Caller cancellation and the API key override are tested apart from the
 * table-driven cases.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using BrireTra.Application.Models;
using BrireTra.Application.Options;

namespace BrireTra.Tests;

public sealed class ModelTests
{
    [Fact]
    public void UploadRequestSurvivesJsonRoundTripWithStatusNames()
    {
        // The payload is {"id": n}, so the order of records can be read back as numbers.
        static ExternalDataRecord Record(string type, int id) =>
            new(type, JsonSerializer.SerializeToElement(new { id }));
        var request = new ExternalDataUploadRequest(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            new ClientApplicationOptions(),
            new ExternalDataSourceSection(SourceTransferStatus.Success, null, [Record("prescription", 1), Record("prescription", 2)]),
            new ExternalDataSourceSection(SourceTransferStatus.Failed, "SOURCE_TIMEOUT", []),
            new ExternalDataSourceSection(SourceTransferStatus.Success, null, [Record("portalZpDocument", 3)]));

        // Web options give camelCase names and case-insensitive reading. They add no enum
        // converter, so the lowercase status strings asserted below come from the model types.
        var json = JsonSerializer.Serialize(request, JsonSerializerOptions.Web);
        var read = JsonSerializer.Deserialize<ExternalDataUploadRequest>(json, JsonSerializerOptions.Web)!;

        Assert.Contains("\"status\":\"success\"", json);
        Assert.Contains("\"status\":\"failed\"", json);
        Assert.Equal(request.TransferId, read.TransferId);
        Assert.Equal(SourceTransferStatus.Failed, read.Ezadanka.Status);
        Assert.Equal("SOURCE_TIMEOUT", read.Ezadanka.ErrorCode);
        // Records keep their order: ids 1 then 2.
        Assert.Equal([1, 2], read.Erecept.Records.Select(r => r.Payload.GetProperty("id").GetInt32()));
        Assert.Equal("portalZpDocument", read.PortalZp.Records.Single().RecordType);
        // "1.1" comes from the default ClientApplicationOptions; the test sets no version.
        Assert.Equal("1.1", read.Client.SchemaVersion);
    }

    /// <summary>
    /// Each cause is either an int status code or an exception. Here 302 maps to RequestFailed, an
    /// HttpRequestException carrying 401 maps to AuthenticationFailed like 403, and
    /// TaskCanceledException with an uncancelled token counts as Timeout.
    /// </summary>
    public static TheoryData<object, ServiceFailureKind> Failures => new()
    {
        { 403, ServiceFailureKind.AuthenticationFailed },
        { 422, ServiceFailureKind.BadRequest },
        { 408, ServiceFailureKind.Timeout },
        { 429, ServiceFailureKind.RateLimited },
        { 503, ServiceFailureKind.Unavailable },
        { 302, ServiceFailureKind.RequestFailed },
        { new TaskCanceledException(), ServiceFailureKind.Timeout },
        { new HttpRequestException(HttpRequestError.NameResolutionError, "dns", new SocketException()), ServiceFailureKind.Dns },
        { new HttpRequestException("tls", new AuthenticationException()), ServiceFailureKind.Tls },
        { new HttpRequestException("refused", new SocketException()), ServiceFailureKind.Network },
        { new HttpRequestException("status", null, System.Net.HttpStatusCode.Unauthorized), ServiceFailureKind.AuthenticationFailed },
        { new InvalidOperationException(), ServiceFailureKind.Unknown }
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void FailureMapsStatusesAndExceptions(object cause, ServiceFailureKind expected)
    {
        // An int goes to FromStatusCode; any other cause must be an Exception.
        var failure = cause is int status
            ? ExternalServiceFailure.FromStatusCode(status)
            : ExternalServiceFailure.FromException((Exception)cause, CancellationToken.None);

        Assert.Equal(expected, failure.Kind);
    }

    [Fact]
    public void FailureSeparatesCallerCancellationAndCybevioKey()
    {
        // The same TaskCanceledException gives Cancelled rather than Timeout when the caller's
        // token is already cancelled.
        Assert.Equal(
            ServiceFailureKind.Cancelled,
            ExternalServiceFailure.FromException(new TaskCanceledException(), new CancellationToken(true)).Kind);
        // The second argument replaces the kind a 403 would otherwise map to.
        Assert.Equal(
            ServiceFailureKind.ApiKeyInvalid,
            ExternalServiceFailure.FromStatusCode(403, ServiceFailureKind.ApiKeyInvalid).Kind);
    }
}
