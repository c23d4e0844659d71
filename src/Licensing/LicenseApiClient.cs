using CyvaNor.Api;
using CyvaNor.Utilities;

namespace CyvaNor.Licensing;

/// <summary>
/// Signed calls of the licence server: trial check, activation and deactivation. Every answer
/// must echo the nonce and carry the vendor's signature.
/// </summary>
public class LicenseApiClient : ApiClientBase
{
    protected override string ClientName => "LicenseApiClient";

    /// <summary>
    /// Asks the server for this machine's licence or trial state.
    /// </summary>
    public async Task<(TrialCheckResponse? Response, string? Error)> CheckTrialAsync(string machineId, bool fastStartup)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(CheckTrialAsync), $"fastStartup={fastStartup}");

        return await ExecuteSignedRequestAsync<TrialCheckResponse>(
            "/license/check-trial.php",
            new { machine_id = machineId, fast_startup = fastStartup },
            nameof(CheckTrialAsync));
    }

    /// <summary>
    /// Binds a licence key (sent as typed) to this machine.
    /// </summary>
    public async Task<(ActivationResponse? Response, string? Error)> ActivateAsync(string licenseKey, string machineId)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(ActivateAsync));

        return await ExecuteSignedRequestAsync<ActivationResponse>(
            "/license/activate.php",
            new { license_key = licenseKey, machine_id = machineId },
            nameof(ActivateAsync));
    }

    /// <summary>
    /// Frees this machine's activation of a licence key.
    /// </summary>
    public async Task<(DeactivationResponse? Response, string? Error)> DeactivateAsync(string licenseKey, string machineId)
    {
        DebugLog.LogMethodEntry(ClientName, nameof(DeactivateAsync));

        return await ExecuteSignedRequestAsync<DeactivationResponse>(
            "/license/deactivate.php",
            new { license_key = licenseKey, machine_id = machineId },
            nameof(DeactivateAsync));
    }
}
