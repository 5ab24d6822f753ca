/*
 * Two-state result of a diagnostic check: Success or Error.
 */
namespace Plugin.EvbeNor.App.Enums
{
    public enum DiagnosticsStatus
    {
        Success,
        Error
    }
}
