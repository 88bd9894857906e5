namespace GalroVik.Purchasing;

/// <summary>What the host reports after trying a licence key; ErrorMessage is shown when Success is false.</summary>
public sealed record PurchaseActivationResult(bool Success, string? ErrorMessage);
