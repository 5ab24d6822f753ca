/*
 * Loads the plugin config from plugin_config.xml, falling back to base.plugin_config.xml and then
 * to PluginConfig.Default, with no extra steps.
 */
using Plugin.EvbeNor.App.Models.Config;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    class PluginConfigHelper : BaseConfigLoader<PluginConfig>
    {
        protected override string BaseConfigFileName =>"base.plugin_config.xml";
        
        protected override string ConfigFileName => "plugin_config.xml";

        protected override PluginConfig GetDefaultConfig() 
            => PluginConfig.Default;
    }
}
