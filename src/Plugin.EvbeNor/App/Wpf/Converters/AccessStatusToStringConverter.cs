/*
 * Turns an Enums.AccessStatus into a localized status text for ReactiveUI bindings, looking each
 * text up through CultureHelper by resource key. It claims the AccessStatus-to-string pair with
 * affinity 100 and returns 0 for any other pair.
 */
using System;
using Plugin.EvbeNor.App.Helpers;
using ReactiveUI;
using Splat;

#nullable enable
namespace Plugin.EvbeNor.App.Wpf.Converters
{
    public class AccessStatusToStringConverter : IBindingTypeConverter, IEnableLogger
    {
        /// <summary>
        /// Expression-bodied properties, so the text is looked up again on each conversion rather
        /// than once at construction.
        /// </summary>
        private string SuccessResultValue => CultureHelper.GetCultureString("string_access_status_successfully");
        private string NoneResultValue => CultureHelper.GetCultureString("string_access_status_not_verified");
        private string FailResultValue => CultureHelper.GetCultureString("string_access_status_error");

        public int GetAffinityForObjects(Type fromType, Type toType) =>
            fromType == typeof(Enums.AccessStatus) && toType == typeof(string) ? 100 : 0;

        public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
        {
            if (from is not null && from is Enums.AccessStatus accessStatus)
            {
                if (accessStatus == Enums.AccessStatus.Success)
                {
                    result = SuccessResultValue;
                    return true;
                }

                if (accessStatus == Enums.AccessStatus.Fail)
                {
                    result = FailResultValue;
                    return true;
                }

                if (accessStatus == Enums.AccessStatus.None)
                {
                    result = NoneResultValue;
                    return true;
                }
            }

            // Unhandled input falls back to the not-verified text, but still returns false.
            result = NoneResultValue;
            return false;
        }
    }
}
