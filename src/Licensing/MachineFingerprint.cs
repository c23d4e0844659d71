using System.Security.Cryptography;
using System.Text;
using CyvaNor.Utilities;
using Microsoft.Win32;

namespace CyvaNor.Licensing;

/// <summary>
/// A stable id of this computer, sent as the licence machine_id and the sign-in device_id.
/// It is the SHA-256 (lowercase hex) of the Windows MachineGuid, or of the machine name where
/// that is absent, so it is never empty. Computed once per run.
/// </summary>
public static class MachineFingerprint
{
    private static string? _cached;

    /// <summary>Returns the fingerprint, computing it on first use.</summary>
    public static string Get()
    {
        return _cached ??= Compute();
    }

    private static string Compute()
    {
        var source = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(source))
        {
            DebugLog.LogWarning("MachineFingerprint", "MachineGuid not available, using the machine name");
            source = Environment.MachineName;
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "MachineFingerprint.ReadMachineGuid");
            return null;
        }
    }
}
