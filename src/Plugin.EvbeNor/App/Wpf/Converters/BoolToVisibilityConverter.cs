/*
 * Converts a bool to WPF Visibility, with Not inverting the mapping; the hidden state is always
 * Collapsed, never Hidden.
 */
using System;
using ReactiveUI;
using Splat;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Converters
{
    public class BoolToVisibilityConverter : IBindingTypeConverter, IEnableLogger
    {
        public bool Not { get; set; }

        public BoolToVisibilityConverter()
        {
            Not = false;
        }

        public BoolToVisibilityConverter(bool not)
        {
            Not = not;
        }

        public int GetAffinityForObjects(Type fromType, Type toType) =>
            fromType == typeof(bool) && toType == typeof(System.Windows.Visibility) ? 100 : 0;

        public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
        {
            if (from is bool f)
            {
                // XOR with Not: true with Not false gives Visible; true with Not true gives
                // Collapsed.
                result = f ^ Not ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                return true;
            }

            // Non-bool input, null included, yields Visible only when Not is set, and returns
            // false.
            result = Not ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            return false;
        }
    }
}
