namespace JalmeTra.Core.Licensing;

/// <summary>A licence that comes from outside the key check, such as a store entitlement.</summary>
public interface ILicenseEntitlementSource
{
    bool IsLicensed { get; }
}
