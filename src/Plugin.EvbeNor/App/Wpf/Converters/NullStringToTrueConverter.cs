/*
 * Yields true for an empty or whitespace string in string-to-bool bindings.
 */
using System;
using ReactiveUI;
using Splat;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Converters
{
    public class NullStringToTrueConverter : IBindingTypeConverter, IEnableLogger
    {
        public NullStringToTrueConverter()
        {
        }

        public int GetAffinityForObjects(Type fromType, Type toType) =>
            fromType == typeof(string) && toType == typeof(bool) ? 100 : 0;

        public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
        {
            if (from is string s)
            {
                result = string.IsNullOrWhiteSpace(s);
                return true;
            }

            // Null does not match the string pattern, so it gives false with a failed conversion,
            // unlike an empty string, which gives true.
            result = false;
            return false;
        }
    }
}
