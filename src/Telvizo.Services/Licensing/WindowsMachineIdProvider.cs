using System.Runtime.Versioning;
using Telvizo.Core.Interfaces;

namespace Telvizo.Services.Licensing;

using Microsoft.Win32;
using System;
using System.Text;

/// <summary>
/// Provides a machine-specific identifier based on Windows identifiers.
/// Uses a combination of the machine GUID, the Windows product id and the user name
/// (falling back to the computer name and user name) to create a fingerprint for the machine.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsMachineIdProvider : IMachineIdProvider
{
    /// <summary>
    /// The id is hashed once per instance; registry or user changes made later are not seen until a
    /// new instance is created.
    /// </summary>
    private string? _cachedId;

    /// <inheritdoc />
    public string GetMachineId()
    {
        if (_cachedId != null)
            return _cachedId;

        string rawIdentifier = GetRawMachineIdentifier();
        // The SHA-256 is written as 64 lower-case hex characters, so the raw registry values never
        // leave this class.
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(rawIdentifier));
        _cachedId = Convert.ToHexString(bytes).ToLowerInvariant();
        return _cachedId;
    }

    private static string GetRawMachineIdentifier()
    {
        try
        {
            // Try to get the machine GUID from registry (persistent across reboots)
            string? machineGuid = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null) as string;

            string? productId = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "ProductId",
                null) as string;

            // The user name is part of the fingerprint, so another Windows account on the same PC
            // yields a different id.
            string userName = Environment.UserName;

            if (!string.IsNullOrEmpty(machineGuid))
            {
                // productId may be missing, which leaves it empty between the separators, for
                // example "guid||alice". The id still depends on MachineGuid being present.
                return $"{machineGuid}|{productId ?? ""}|{userName}";
            }
        }
        catch
        {
            // Fallback if registry access fails
        }

        // Fallback: use machine name and user name
        return $"{Environment.MachineName}|{Environment.UserName}";
    }
}
