/*
 * Reads and writes registry values by key. The object write takes an explicit RegistryValueKind,
 * and the string overloads handle plain strings.
 */
using Microsoft.Win32;

namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IRegistry
    {
        object ReadRegistryValue(string key, object value);

        string ReadRegistryValue(string key, string value);

        void WriteRegistryValue(string key, object value, RegistryValueKind kind);

        void WriteRegistryValue(string key, string value);
    }
}
