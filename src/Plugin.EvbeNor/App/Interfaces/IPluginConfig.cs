/*
 * Plugin setting holding one flag, OpenDiagnostic, which is readable and writable.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IPluginConfig
    {
        bool OpenDiagnostic { get; set; }
    }
}
