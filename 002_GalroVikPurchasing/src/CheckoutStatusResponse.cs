namespace GalroVik.Purchasing;

/// <summary>
/// A checkout session's state from the product API ("pending", "processing", "paid", "failed",
/// "expired") and, once paid, the keys issued: a single LicenseKey, or the split Standard/Plus keys.
/// </summary>
public sealed record CheckoutStatusResponse(
    string Status,
    string? LicenseKey,
    string? StandardLicenseKey,
    string? PlusLicenseKey);
