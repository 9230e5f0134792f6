/*
 * Holds the outcome of a license activation: Success sets IsValid and puts optional text in
 * Message, while Failure clears IsValid and fills ErrorMessage.
 */
namespace Telvizo.Core.Models;

/// <summary>Result of activating a license key on this machine.</summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Message { get; set; }

    public static LicenseValidationResult Success(string? message = null)
        => new() { IsValid = true, Message = message };

    public static LicenseValidationResult Failure(string message)
        => new() { IsValid = false, ErrorMessage = message };
}
