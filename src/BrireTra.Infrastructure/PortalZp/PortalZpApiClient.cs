/*
 * Builds one XML request element per Portál ZP operation and posts it, through an HTTP client
 * carrying the caller's certificate, to either the pilot gateway or the insurer's production
 * gateway. The answer is read into an XmlDocument that keeps its whitespace. GetMessagesAsync
 * checks the answer's enveloped XML signature before reading it, while the mailbox and attachment
 * calls use the answer as it comes. Each answer is read only from the direct children of its root
 * element. An absent attribute reads as an empty string, because XmlElement.GetAttribute returns
 * empty for a missing attribute.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;
using BrireTra.Application.Options;
using BrireTra.Infrastructure.Clients;
using Microsoft.Extensions.Options;

namespace BrireTra.Infrastructure.PortalZp;

/// <summary>
/// Talks XML with the insurer's Portál ZP gateway; a non-success answer is thrown as an
/// HttpRequestException carrying its status.
/// </summary>
public sealed class PortalZpApiClient : IPortalZpApiClient
{
    private readonly PortalZpOptions _options;
    private readonly CertificateHttpClientFactory _httpClientFactory;

    public PortalZpApiClient(IOptions<PortalZpOptions> options, CertificateHttpClientFactory httpClientFactory)
    {
        // A null options wrapper throws here, and so does a wrapper whose Value is null.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    }

    /// <summary>
    /// Only the mailboxes whose name holds one of the configured tokens are returned.
    /// </summary>
    public async Task<IReadOnlyList<PortalZpMailboxInfo>> GetMailboxesAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        CancellationToken cancellationToken)
    {
        var response = await ExchangeAsync(
            certificate,
            insuranceCompany,
            new XElement("request", new XAttribute("operation", "GetMailboxList"), new XAttribute("insuranceCompany", insuranceCompany)),
            cancellationToken);
        // A mailbox is kept when its name contains any token, ignoring case: the token "recept"
        // keeps "eRecepty". An empty token list drops every mailbox, and an empty-string token
        // keeps them all.
        return Children(response.DocumentElement!, "mailbox")
            .Select(mailbox => new PortalZpMailboxInfo(
                mailbox.GetAttribute("id"),
                mailbox.GetAttribute("name"),
                mailbox.GetAttribute("total"),
                mailbox.GetAttribute("new")))
            .Where(mailbox => _options.MailboxFilterTokens.Any(token => mailbox.Name.Contains(token, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// The list must be signed unless the pilot gateway is used and unsigned pilot answers are allowed.
    /// </summary>
    public async Task<IReadOnlyList<PortalZpMessageInfo>> GetMessagesAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        string mailboxId,
        bool onlyNewMessages,
        CancellationToken cancellationToken)
    {
        var response = await ExchangeAsync(
            certificate,
            insuranceCompany,
            new XElement(
                "request",
                new XAttribute("operation", "GetMessageList"),
                new XAttribute("version", "1.1"),
                new XAttribute("insuranceCompany", insuranceCompany),
                new XAttribute("mailbox", mailboxId),
                new XAttribute("onlyNew", onlyNewMessages ? "true" : "false")),
            cancellationToken);
        // The check runs before any message is read, so an unsigned or badly signed list throws
        // InvalidDataException and yields no messages.
        VerifySignature(response);
        // With AssumeUniversal, a time written without an offset is taken as UTC. A missing
        // attribute reads as an empty string, which fails to parse, so it gives null, as does any
        // text that is not a date.
        return Children(response.DocumentElement!, "message")
            .Select(message => new PortalZpMessageInfo(
                message.GetAttribute("id"),
                message.GetAttribute("date"),
                message.GetAttribute("subject"),
                Children(message, "attachment").Select(attachment => attachment.GetAttribute("name")).ToArray(),
                DateTimeOffset.TryParse(message.GetAttribute("uploadedAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var uploadedAtUtc)
                    ? uploadedAtUtc
                    : null))
            .ToArray();
    }

    /// <summary>
    /// An attachment larger than the configured maximum is refused.
    /// </summary>
    public async Task<IReadOnlyList<PortalZpAttachmentInfo>> DownloadAttachmentsAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        string messageId,
        CancellationToken cancellationToken)
    {
        var response = await ExchangeAsync(
            certificate,
            insuranceCompany,
            new XElement("request", new XAttribute("operation", "GetMessage"), new XAttribute("insuranceCompany", insuranceCompany), new XAttribute("message", messageId)),
            cancellationToken);
        var attachments = new List<PortalZpAttachmentInfo>();
        // Only attachment elements directly under the root are read.
        foreach (var attachment in Children(response.DocumentElement!, "attachment"))
        {
            // Malformed Base64 throws FormatException. The whole attachment is decoded before its
            // size is compared.
            var content = Convert.FromBase64String(attachment.InnerText);
            // The limit is inclusive: content exactly MaximumAttachmentBytes long passes.
            if (content.Length > _options.MaximumAttachmentBytes)
            {
                // One oversized attachment fails the whole call, so none of the attachments
                // decoded before it are returned.
                throw new InvalidDataException($"Příloha {attachment.GetAttribute("name")} překračuje povolenou velikost.");
            }

            attachments.Add(new PortalZpAttachmentInfo(attachment.GetAttribute("name"), content));
        }

        return attachments;
    }

    private async Task<XmlDocument> ExchangeAsync(
        X509Certificate2 certificate,
        string insuranceCompany,
        XElement request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentException.ThrowIfNullOrWhiteSpace(insuranceCompany);
        // UsePilot overrides the insurer's own gateway. Otherwise an insurer missing from
        // ProductionGateways falls back to DefaultProductionGatewayUrl.
        var gatewayUrl = _options.UsePilot
            ? _options.PilotGatewayUrl
            : _options.ProductionGateways.GetValueOrDefault(insuranceCompany, _options.DefaultProductionGatewayUrl);
        // Each exchange creates its own client for the given certificate and disposes of it when
        // the exchange ends.
        using var client = _httpClientFactory.Create(certificate);
        using var content = new StringContent(request.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml");
        using var response = await client.PostAsync(gatewayUrl, content, cancellationToken);
        // The status is checked before the body is read, so the body of an error answer is never
        // parsed.
        response.EnsureSuccessStatusCode();
        // Whitespace is kept, so the signed content is checked exactly as the gateway signed it.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        // A body that is not well-formed XML throws XmlException.
        document.LoadXml(await response.Content.ReadAsStringAsync(cancellationToken));
        return document;
    }

    private void VerifySignature(XmlDocument document)
    {
        // The first Signature element in the XML-DSig namespace, anywhere in the document, is the
        // one checked.
        var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
        if (signature is null)
        {
            // An unsigned answer passes only when both settings hold. A production answer without
            // a signature always throws.
            if (_options.UsePilot && _options.AllowUnsignedPilotResponses)
            {
                return;
            }

            throw new InvalidDataException("Odpověď Portálu ZP není podepsaná.");
        }

        var signedXml = new SignedXml(document);
        signedXml.LoadXml(signature);
        // CheckSignature reports a mismatch by returning false, not by throwing, so the false
        // result is turned into an exception here.
        if (!signedXml.CheckSignature())
        {
            throw new InvalidDataException("Podpis odpovědi Portálu ZP není platný.");
        }
    }

    /// <summary>
    /// Matches the element's qualified Name exactly and only among direct children, so a prefixed
    /// name such as "ns:message" would not match.
    /// </summary>
    private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        => parent.ChildNodes.OfType<XmlElement>().Where(element => element.Name == name);
}
