/*
 * Maps an Enums.AccessStatus value to a new SolidColorBrush for ReactiveUI bindings: green for
 * Success, red for Fail, yellow for None. GetAffinityForObjects claims only the
 * AccessStatus-to-Brush pair, with affinity 100, so the binding system picks this converter for
 * it. TryConvert builds a fresh brush on each call.
 */
using System;
using ReactiveUI;
using Splat;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Converters
{
    public class AccessStatusToColorBrushConverter : IBindingTypeConverter, IEnableLogger
    {
        private readonly System.Windows.Media.Color _red = System.Windows.Media.Color.FromRgb(0xed, 0x58, 0x01);
        private readonly System.Windows.Media.Color _green = System.Windows.Media.Color.FromRgb(0x70, 0xb9, 0x6c);
        private readonly System.Windows.Media.Color _yellow = System.Windows.Media.Color.FromRgb(0xff, 0xa8, 0x00);

        public int GetAffinityForObjects(Type fromType, Type toType) =>
            fromType == typeof(Enums.AccessStatus) && toType == typeof(System.Windows.Media.Brush) ? 100 : 0;

        public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
        {
            if (from is not null && from is Enums.AccessStatus accessStatus)
            {
                if (accessStatus == Enums.AccessStatus.Success)
                {
                    result = new System.Windows.Media.SolidColorBrush(_green);
                    return true;
                }

                if (accessStatus == Enums.AccessStatus.Fail)
                {
                    result = new System.Windows.Media.SolidColorBrush(_red);
                    return true;
                }

                if (accessStatus == Enums.AccessStatus.None)
                {
                    result = new System.Windows.Media.SolidColorBrush(_yellow);
                    return true;
                }
            }

            // Reached for null, for a non-AccessStatus value or for an enum value outside the
            // three handled ones. A red brush is still set, but returning false reports the
            // conversion as failed.
            result = new System.Windows.Media.SolidColorBrush(_red);
            return false;
        }
    }
}
