/*
 * Posts three kinds of payload to Cybevio through one PostAsync: a serialized transfer envelope, a
 * serialized Portál ZP document, and a batch file whose bytes are sent as they are. Each send
 * carries the caller's API key, an idempotency key taken from the payload and, when configured, an
 * authentication token header. A single HttpClient without a client certificate is built in the
 * constructor and reused for every call. Status failures and exceptions become failed results or
 * false, and only exceptions raised while the caller's token is cancelled escape.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.Clients;

/// <summary>
/// Sends the transfer envelope, Portál ZP documents and batch files to Cybevio with the user's API
/// key and an idempotency key, so a repeated send is answered as the first one.
/// </summary>
public sealed class CybevioApiClient : ICybevioApiClient, IBatchUploadClient
{
    private readonly CybevioApiOptions _options;
    /// <summary>
    /// Built once with no client certificate and shared by all calls for as long as this instance
    /// lives.
    /// </summary>
    private readonly HttpClient _httpClient;

    public CybevioApiClient(IOptions<CybevioApiOptions> options, CertificateHttpClientFactory httpClientFactory)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        _httpClient = httpClientFactory.Create(null);
    }

    public async Task<CybevioUploadResult> UploadAsync(
        ExternalDataUploadRequest request,
        string apiKey,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The catch filter lets an exception escape only when this token is cancelled; an
        // HttpClient timeout, which also throws while the token is still live, becomes a failed
        // result.
        try
        {
            using var response = await PostAsync(
                _options.UploadPath,
                JsonContent.Create(request, options: JsonSerializerOptions.Web),
                apiKey,
                request.TransferId.ToString(),
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The numeric status code and ApiKeyInvalid are both handed to FromStatusCode to
                // build the failure.
                return CybevioUploadResult.Failed(
                    ExternalServiceFailure.FromStatusCode((int)response.StatusCode, ServiceFailureKind.ApiKeyInvalid));
            }

            var answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // The answer must be a JSON object with a string transferId; a missing property makes
            // GetProperty throw, and the catch below turns that into a failed result.
            return CybevioUploadResult.Successful(answer.GetProperty("transferId").GetString()!);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return CybevioUploadResult.Failed(
                ExternalServiceFailure.FromException(exception, cancellationToken, ServiceFailureKind.ApiKeyInvalid));
        }
    }

    /// <summary>
    /// The body carries the document's content in base64; an empty document path means the server
    /// takes no documents.
    /// </summary>
    public async Task<PortalZpDocumentUploadResult> UploadPortalZpDocumentAsync(
        PortalZpDocument document,
        string cybevioKey,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        // An empty or whitespace path fails with RequestFailed before any request is sent.
        if (string.IsNullOrWhiteSpace(_options.DocumentUploadPath))
        {
            return PortalZpDocumentUploadResult.Failed(new ExternalServiceFailure(ServiceFailureKind.RequestFailed));
        }

        try
        {
            using var response = await PostAsync(
                _options.DocumentUploadPath,
                JsonContent.Create(document, options: JsonSerializerOptions.Web),
                cybevioKey,
                document.SourceDocumentId,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return PortalZpDocumentUploadResult.Failed(
                    ExternalServiceFailure.FromStatusCode((int)response.StatusCode, ServiceFailureKind.ApiKeyInvalid));
            }

            var answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // duplicate must be a JSON boolean, and a null documentType becomes an empty string.
            return PortalZpDocumentUploadResult.Successful(
                answer.GetProperty("duplicate").GetBoolean(),
                answer.GetProperty("documentType").GetString() ?? string.Empty);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return PortalZpDocumentUploadResult.Failed(
                ExternalServiceFailure.FromException(exception, cancellationToken, ServiceFailureKind.ApiKeyInvalid));
        }
    }

    /// <summary>
    /// A batch file is already a JSON envelope; its name is the idempotency key.
    /// </summary>
    public async Task<bool> UploadAsync(string fileName, byte[] content, string apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The bytes go out unchanged, to the same UploadPath as the serialized envelope.
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        try
        {
            using var response = await PostAsync(_options.UploadPath, body, apiKey, fileName, cancellationToken);
            // Only the status matters here; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private Task<HttpResponseMessage> PostAsync(
        string path,
        HttpContent content,
        string apiKey,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + path) { Content = content };
        // The token header is added only when a non-empty token is configured.
        if (!string.IsNullOrEmpty(_options.AuthenticationToken))
        {
            message.Headers.Add(_options.AuthenticationTokenHeaderName, _options.AuthenticationToken);
        }

        message.Headers.Add(_options.ApiKeyHeaderName, apiKey);
        message.Headers.Add(_options.IdempotencyHeaderName, idempotencyKey);
        return _httpClient.SendAsync(message, cancellationToken);
    }
}
