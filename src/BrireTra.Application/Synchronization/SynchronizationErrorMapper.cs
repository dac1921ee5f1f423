using BrireTra.Application.Certificates;
using BrireTra.Application.Interfaces;
using BrireTra.Application.Models;

namespace BrireTra.Application.Synchronization;

/// <summary>
/// Maps certificate and service failures to safe error types with a Czech message for the user.
/// </summary>
public sealed class SynchronizationErrorMapper : ISynchronizationErrorMapper
{
    public MappedSynchronizationError MapCertificate(CertificateValidationResult validationResult)
    {
        ArgumentNullException.ThrowIfNull(validationResult);
        return MapCertificateFailure(validationResult.Failure);
    }

    public MappedSynchronizationError MapCertificateLoad(CertificateLoadException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return MapCertificateFailure(exception.Failure);
    }

    public MappedSynchronizationError MapService(ExternalSystem system, ExternalServiceFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var name = SystemName(system);
        return failure.Kind switch
        {
            ServiceFailureKind.AuthenticationFailed when system != ExternalSystem.Cybevio => new(
                Enum.Parse<SynchronizationErrorType>($"{system}AuthenticationFailed"),
                $"Služba {name} odmítla certifikát. Zkontrolujte, že je certifikát registrovaný a platný."),
            ServiceFailureKind.ApiKeyInvalid or ServiceFailureKind.AuthenticationFailed => new(
                SynchronizationErrorType.CybevioApiKeyInvalid,
                "Cybevio odmítlo API klíč. Zkontrolujte zadaný klíč."),
            ServiceFailureKind.Unavailable or ServiceFailureKind.Timeout or ServiceFailureKind.RateLimited => new(
                Enum.Parse<SynchronizationErrorType>($"{system}Unavailable"),
                $"Služba {name} je dočasně nedostupná. Zkuste přenos prosím později.",
                IsTransient: true),
            ServiceFailureKind.Network or ServiceFailureKind.Dns or ServiceFailureKind.Tls => new(
                SynchronizationErrorType.NetworkUnavailable,
                "Nepodařilo se navázat spojení. Zkontrolujte připojení k internetu.",
                IsTransient: true),
            ServiceFailureKind.Cancelled => new(
                SynchronizationErrorType.OperationCancelled,
                "Operace byla zrušena."),
            _ => new(
                system == ExternalSystem.Cybevio
                    ? SynchronizationErrorType.CybevioUploadFailed
                    : Enum.Parse<SynchronizationErrorType>($"{system}RequestFailed"),
                $"Služba {name} vrátila chybu při zpracování požadavku.")
        };
    }

    public MappedSynchronizationError Unexpected()
    {
        return new(
            SynchronizationErrorType.UnexpectedError,
            "Došlo k neočekávané chybě. Podrobnosti jsou v diagnostickém logu.");
    }

    private MappedSynchronizationError MapCertificateFailure(CertificateValidationFailure failure) => failure switch
    {
        CertificateValidationFailure.NotSelected => new(
            SynchronizationErrorType.CertificateNotSelected,
            "Vyberte certifikát."),
        CertificateValidationFailure.Invalid or CertificateValidationFailure.NotYetValid => new(
            SynchronizationErrorType.CertificateInvalid,
            "Certifikát není platný nebo mu počítač nedůvěřuje."),
        CertificateValidationFailure.Expired => new(
            SynchronizationErrorType.CertificateExpired,
            "Platnost certifikátu vypršela."),
        CertificateValidationFailure.WithoutPrivateKey => new(
            SynchronizationErrorType.CertificateWithoutPrivateKey,
            "Certifikát nemá privátní klíč."),
        CertificateValidationFailure.PasswordInvalid => new(
            SynchronizationErrorType.CertificatePasswordInvalid,
            "Heslo k souboru certifikátu není správné."),
        _ => Unexpected()
    };

    private static string SystemName(ExternalSystem system) => system switch
    {
        ExternalSystem.Erecept => "eRecept",
        ExternalSystem.Ezadanka => "eŽádanka",
        ExternalSystem.PortalZp => "Portál ZP",
        _ => "Cybevio"
    };
}
