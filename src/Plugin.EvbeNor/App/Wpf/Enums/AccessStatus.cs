/*
 * Outcome of an access check: None, Success or Fail.
 */
namespace Plugin.EvbeNor.App.Wpf.Enums
{
    public enum AccessStatus
    {
        None,
        Success,
        Fail
    }
}
