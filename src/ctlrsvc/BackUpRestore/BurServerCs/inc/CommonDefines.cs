/// <summary>
/// Holds the module name constant for this backup-restore server code.
/// </summary>
struct Defines
{
    public const string ModuleName = "BUR";
}
