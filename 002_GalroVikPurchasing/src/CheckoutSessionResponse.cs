namespace GalroVik.Purchasing;

/// <summary>The hosted checkout session the product API created: where to send the buyer, and the id to poll.</summary>
public sealed record CheckoutSessionResponse(string Url, string SessionId);
