using System.Security.Cryptography.X509Certificates;

namespace BrireTra.Application.Synchronization;

/// <summary>
/// Input of one synchronization run; the certificate stays owned by the caller.
/// </summary>
public sealed record SynchronizationRequest(X509Certificate2? Certificate, string ApiKey);

/// <summary>
/// One progress report of a synchronization run.
/// </summary>
public sealed record SynchronizationProgress(SynchronizationStep Step, int Percent, string Message);
