/// <summary>
/// Two named values with no explicit numbers, so Default is 0 and Restricted is 1.
/// </summary>
internal enum SignedRecordMode
{
    Default,
    Restricted
}
