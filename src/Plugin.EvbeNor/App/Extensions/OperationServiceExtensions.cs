/*
 * Extends the front API's operation service with a lookup of the bonus payment type and with
 * on-screen error, warning and notification messages. The bonus type is chosen by comparing
 * payment type names against a fixed list, after both sides have their spaces removed and are
 * lowercased. Each message helper fills in a default timeout for its level, skips a null service
 * or blank text, shows the message under a fixed sender label and logs it. Any exception is caught
 * and logged, so a display problem does not reach the caller.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Windows;


namespace Plugin.EvbeNor.App.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Accepted bonus payment type names. Spacing and case don't matter, because both sides are
        /// normalized before they are compared.
        /// </summary>
        private static readonly string[] PaymentTypesNames = new string[]
        {
            "Бонусы BeInTouch",
            "BeInTouch - Бонусы",
            "Бонусы SelfCheckIn"
        };

        public static IPaymentType GetBonusPaymentType(this IOperationService operation)
        {
            var paymentTypesNames = PaymentTypesNames.Select(item => item.Replace(" ", "").ToLower());

            // This query is lazy, so Any, Count and Single below each call GetPaymentTypes again.
            // Example: a type named "AB c" matches a listed "ab C", since both become "abc".
            var paymentTypes = operation.GetPaymentTypes().Where(item => paymentTypesNames.Contains(item.Name.Replace(" ", "").ToLower()));

            if (!paymentTypes.Any())
            {
                Log.Error("Не удалось найти бонусный тип оплаты. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                return null;
            }
            if (paymentTypes.Count() > 1)
            {
                Log.Error("Было найдено больше одного типа оплат с подходящим названием. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                // With several matches the first one is used, after all available names have been
                // logged.
                return paymentTypes.First();
            }

            return paymentTypes.Single();
        }


        public static void AddErrorMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                // The default display time is 8 seconds for errors, 4 for warnings and 2 for
                // notifications.
                timeout = timeout ?? TimeSpan.FromSeconds(8);

                if (operationService == null) { return; }
                if (string.IsNullOrWhiteSpace(message)) { return; }

                // This three-argument call, with a string as its second argument, binds to the
                // service's own method and not back to this extension, whose second parameter is
                // the timeout.
                operationService.AddErrorMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [ERROR] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }

        public static void AddNotificationMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout = timeout ?? TimeSpan.FromSeconds(2);

                if (operationService == null) { return; }
                if (string.IsNullOrWhiteSpace(message)) { return; }

                operationService.AddNotificationMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [INFO] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }

        public static void AddWarningMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout = timeout ?? TimeSpan.FromSeconds(4);
                
                if (operationService == null) { return; }
                if (string.IsNullOrWhiteSpace(message)) { return; }

                operationService.AddWarningMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [WARN] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }
    }
}
