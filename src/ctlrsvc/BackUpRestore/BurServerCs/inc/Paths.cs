/// <summary>
/// Holds two fixed drive-letter folder paths as compile-time constants.
/// </summary>
struct Paths
{
    public const string backupmanagement = "e:/ixvera/repro/backupmanagement";
    public const string hansiplast = "e:/hansiplast";
}
