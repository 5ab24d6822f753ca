/*
 * Loads and saves a typed XML configuration with a three-step fallback. A local file in the host's
 * configs directory wins. Otherwise a base file next to the plugin assembly is read and copied to
 * the local path, and if that is also absent, the subclass defaults are written there. Subclasses
 * supply the two file names and the defaults, and may override the XML conversion or the paths.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Plugin.EvbeNor.App.Extensions;
using Serilog;
using ObjectExtensions = Plugin.EvbeNor.App.Extensions.ObjectExtensions;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    public abstract class BaseConfigLoader<TConfig> where TConfig : class
    {
        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        protected abstract TConfig GetDefaultConfig();

        protected virtual string GetConfigAsString(TConfig config) => ObjectExtensions.ToXml(config);

        protected virtual TConfig GetConfigAsObject(string config) => StringExtensions.FromXml<TConfig>(config);

        #region Methods

        protected virtual string GetBaseConfigFilePath() => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            BaseConfigFileName);

        protected virtual string GetConfigFilePath() =>
            Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);

        public virtual TConfig Load()
        {
            var result = GetDefaultConfig();
            try
            {

                //Загружаем локальный конфиг 
                var filePath = GetConfigFilePath();
                // Once a local file exists, the base file is no longer read, so later changes to
                // the base file do not reach the loaded config.
                if (File.Exists(filePath))
                {
                    // The local file is returned as read, without saving it again.
                    return result = GetConfigAsObject(File.ReadAllText(filePath));
                }

                //Если локального конфига нет, то берем данные из базового конфига
                filePath = GetBaseConfigFilePath();
                if (File.Exists(filePath))
                {
                    result = GetConfigAsObject(File.ReadAllText(filePath));
                    Save(result);
                    return result;
                }

                //Если отсутсвует локальный и базовый конфиги, то сохраняем и возвращаем дефолтные значения
                Save(result);

                return result;
            }
            finally
            {
                // Logs whatever result holds; if reading or parsing throws, the exception is not
                // caught here, and the log shows the defaults before the exception propagates.
                Log.Information("Загружена локальная конфигурация {Name}: {Config}", ConfigFileName, GetConfigAsString(result));
            }
        }

        public virtual void Save(TConfig config)
        {
            File.WriteAllText(GetConfigFilePath(), config.ToXml(), Encoding.UTF8);
            Log.Information("Локальная конфигурация {Name} сохранена: {Config}", ConfigFileName, GetConfigAsString(config));
        }

        #endregion
    }
}
