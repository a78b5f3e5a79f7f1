/// <summary>
/// Whether a licence is held; with None, LicenseWriter stores no name or key.
/// </summary>
internal enum LicenseType
{
    None,
    Licensed
}
