using System;
using System.Security.Cryptography;
using System.Text.Json;
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Licensing;

// The contents of a signed license envelope.
public sealed record LicensePayload(
    string LicenseKey,
    string MachineId,
    string Product,
    int MajorVersion,
    string Tier,
    DateTime? IssuedAtUtc,
    DateTime? ExpiresAtUtc);

/// <summary>
/// Problem None is the only state that counts as valid. Payload may still be present on failure,
/// and Describe uses it to explain why.
/// </summary>
public sealed record LicenseCheck(LicenseProblem Problem, LicensePayload? Payload)
{
    public bool IsValid => Problem == LicenseProblem.None;
}

/// <summary>
/// Why a signed licence is not in effect; None means it verified.
/// </summary>
public enum LicenseProblem
{
    None,
    NotActivated,
    Unreadable,
    BadSignature,
    WrongProduct,
    WrongKey,
    WrongMachine,
    WrongMajorVersion,
    Expired,
}
