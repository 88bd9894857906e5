namespace JalmeTra.Core.Licensing;

/// <summary>
/// Licence state. Valid and TrialExpired are the names some windows use for Licensed and Expired.
/// </summary>
public enum LicenseState
{
    Trial,
    Licensed,
    Expired,
    Valid = Licensed,
    TrialExpired = Expired
}
