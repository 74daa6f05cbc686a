namespace Delve.Desktop;

/// <summary>
/// The tabs of the account window. Account comes first: a window not yet told a section opens
/// on it (AccountUiChecks); the navigation orders the tabs itself.
/// </summary>
public enum AccountSection
{
    Account,
    General,
    License,
}
