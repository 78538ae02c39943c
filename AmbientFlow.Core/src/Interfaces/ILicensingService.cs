/*
 * Validates and activates license keys; validation may yield null besides true or false.
 */
namespace AmbientFlow.Core.Interfaces;

public interface ILicensingService
{
    Task<bool?> ValidateLicenseAsync(string licenseKey);
    Task<bool> ActivateLicenseAsync(string licenseKey);
}
