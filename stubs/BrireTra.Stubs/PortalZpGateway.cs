// A stand-in, not the insurers' gateways: answers the Portál ZP XML operations over the data
// folder's portalzp/{code}/{mailbox}/{message}/ tree.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BrireTra.Stubs;

/// <summary>
/// The gateway at /portalzp/{code}/kom_brana.phtml. A message folder holds message.json
/// ({ date, subject, uploadedAtUtc, new }) and its attachment files; a message read through
/// GetMessage stops being new while the server runs. Every gateway but PILOT signs its message list.
/// </summary>
internal static class PortalZpGateway
{
    private const string MessageFileName = "message.json";

    public static void Map(WebApplication app, string dataFolder, X509Certificate2 signingCertificate)
    {
        var readMessages = new ConcurrentDictionary<string, bool>();
        app.MapPost("/portalzp/{code}/kom_brana.phtml", async (string code, HttpRequest httpRequest) =>
        {
            var request = (await XDocument.LoadAsync(httpRequest.Body, LoadOptions.None, httpRequest.HttpContext.RequestAborted)).Root!;
            var root = Path.Combine(dataFolder, "portalzp", code);
            bool IsNew(string messageFolder) => !readMessages.ContainsKey(messageFolder)
                && JsonDocument.Parse(File.ReadAllText(Path.Combine(messageFolder, MessageFileName))).RootElement.GetProperty("new").GetBoolean();
            string[] Messages(string mailboxFolder) => Directory.GetDirectories(mailboxFolder).Order(StringComparer.Ordinal).ToArray();
            string[] Attachments(string messageFolder) => Directory.GetFiles(messageFolder)
                .Where(file => Path.GetFileName(file) != MessageFileName)
                .Order(StringComparer.Ordinal)
                .ToArray();

            var response = new XElement("response");
            switch ((string?)request.Attribute("operation"))
            {
                case "GetMailboxList":
                    response.Add(Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(mailbox => new XElement(
                        "mailbox",
                        new XAttribute("id", Path.GetFileName(mailbox)),
                        new XAttribute("name", Path.GetFileName(mailbox)),
                        new XAttribute("total", Messages(mailbox).Length),
                        new XAttribute("new", Messages(mailbox).Count(IsNew)))));
                    break;
                case "GetMessageList":
                    var onlyNew = (string?)request.Attribute("onlyNew") == "true";
                    var mailboxId = (string)request.Attribute("mailbox")!;
                    response.Add(Messages(Path.Combine(root, mailboxId)).Where(message => !onlyNew || IsNew(message)).Select(message =>
                    {
                        var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(message, MessageFileName))).RootElement;
                        return new XElement(
                            "message",
                            new XAttribute("id", $"{mailboxId}/{Path.GetFileName(message)}"),
                            new XAttribute("date", info.GetProperty("date").GetString()!),
                            new XAttribute("subject", info.GetProperty("subject").GetString()!),
                            new XAttribute("uploadedAtUtc", info.GetProperty("uploadedAtUtc").GetString()!),
                            Attachments(message).Select(file => new XElement("attachment", new XAttribute("name", Path.GetFileName(file)))));
                    }));
                    return code == "PILOT" ? Xml(response.ToString()) : Xml(Sign(response, signingCertificate));
                case "GetMessage":
                    var messageFolder = Path.Combine(root, (string)request.Attribute("message")!);
                    readMessages[messageFolder] = true;
                    response.Add(Attachments(messageFolder).Select(file => new XElement(
                        "attachment",
                        new XAttribute("name", Path.GetFileName(file)),
                        Convert.ToBase64String(File.ReadAllBytes(file)))));
                    break;
                default:
                    return Results.BadRequest();
            }

            return Xml(response.ToString());
        });
    }

    private static IResult Xml(string content) => Results.Content(content, "application/xml");

    /// <summary>
    /// An enveloped XML signature with the signing certificate in KeyInfo.
    /// </summary>
    private static string Sign(XElement response, X509Certificate2 certificate)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(response.ToString(SaveOptions.DisableFormatting));
        var signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
        var reference = new Reference(string.Empty);
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));
        return document.OuterXml;
    }
}
