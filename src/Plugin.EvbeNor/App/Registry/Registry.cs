namespace Plugin.EvbeNor.App.Registry
{
    using Microsoft.Win32;

    using Plugin.EvbeNor.App.Interfaces;

    public class Registry : IRegistry
    {
        private const string RegistryVersionControlPath = @"SOFTWARE\IikoPluginUpdater";

        public string ReadRegistryValue(string key, string value)
        {
            // Yields null when the stored value exists but is not a string.
            return ReadRegistryValue(key, (object)value) as string;
        }

        public object ReadRegistryValue(string key, object value)
        {
            object returnValue = null;

            using (var local = Microsoft.Win32.Registry.LocalMachine)
            {
                // CreateSubKey opens the key or creates it if absent, so even a read needs write
                // access under LocalMachine.
                using (var subKey = local.CreateSubKey(RegistryVersionControlPath))
                {
                    // Returns the supplied value when the name is not present.
                    returnValue = subKey.GetValue(key, value);
                    subKey.Flush();
                }

                local.Flush();
            }

            return returnValue;
        }

        public void WriteRegistryValue(string key, string value)
        {
            WriteRegistryValue(key, value, RegistryValueKind.String);
        }

        /// <summary>
        /// SetValue throws if value cannot be stored as the given kind.
        /// </summary>
        public void WriteRegistryValue(string key, object value, RegistryValueKind kind)
        {
            using (var local = Microsoft.Win32.Registry.LocalMachine)
            {
                using (var subKey = local.CreateSubKey(RegistryVersionControlPath))
                {
                    subKey.SetValue(key, value, kind);
                    subKey.Flush();
                }

                local.Flush();
            }
        }
    }
}
