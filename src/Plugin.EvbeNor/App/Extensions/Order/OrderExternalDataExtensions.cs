using System;
using System.Runtime.Remoting;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.EvbeNor.App.Models;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors.Exceptions;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.EvbeNor.App.Extensions.Order
{
    /// <summary>
    /// Расширения для работы с External data заказом.
    /// </summary>
    public static class OrderExternalDataExtensions
    {
        /// <summary>
        /// Записать данные в кэш.
        /// </summary>
        /// <typeparam name="T">Тип записываемых данных во внешних данных заказа.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ внешних данных заказа.</param>
        /// <param name="data">Данные для записи.</param>
        /// <param name="appCache">Кэш.</param>
        /// <returns>Заказ с записанными данными.</returns>
        private static IOrder SetExternalDataToCache<T>(this IOrder order, string key, OrderExternalData<T> data, IAppCache appCache)
        {
            // Cache key is "{key}-{orderId}". Null data removes the entry, and entries expire
            // after two days without access. Failures are logged and never thrown.
            try
            {
                if ( data == null )
                    appCache.Remove($"{key}-{order.Id}");
                else
                {
                    appCache.Add($"{key}-{order.Id}", data, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromDays(2) });
                    Log.Information("Set external data сache to order {OrderNum}:{OrderId} key:{Key} data:{@Data}",
                                    order.Number, order.Id, key, data);
                }
            }
            catch ( Exception ex )
            {
                Log.Error(ex, "External data сache not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                                 order.Number, order.Id, key, data, ex.Message);
            }
            return order;
        }

        /// <summary>
        /// Получить данные из кэша.
        /// </summary>
        /// <typeparam name="T">Тип получаемых данных во внешних данных заказа.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ внешних данных заказа.</param>
        /// <param name="appCache">Кэш.</param>
        /// <returns>Полученные данные.</returns>
        private static OrderExternalData<T> GetExternalDataFromCache<T>(this IOrder order, string key, IAppCache appCache)
        {
            try
            {
                // Any error yields null, which GetExternalData treats as a cache miss.
                return appCache.Get<OrderExternalData<T>>($"{key}-{order.Id}");
            }
            catch ( Exception ex )
            {
                Log.Error(ex, "External data сache not get from order {OrderNum}:{OrderId} key:{Key}: {ErrorMessage}",
                                 order.Number, order.Id, key, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Попытаться записать внешние данные заказа.
        /// </summary>
        /// <typeparam name="T">Тип записываемых данных во внешних данных заказа.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ внешних данных заказа.</param>
        /// <param name="data">Данные для записи.</param>
        /// <param name="operationService">Интерфейс сервиса взаимодействия с API iiko Front</param>
        /// <returns>Заказ с записанными данными</returns>
        public static IOrder TrySetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            // A null order is returned unchanged.
            if ( order == null )
                return order;

            var orderExternalData = new OrderExternalData<T> { Data = data };

            // Only lock and modification conflicts are retried: up to five more attempts at a
            // fixed 200 ms, about one second of waiting in total.
            var retryPolicy = Policy.Handle<EntityAlreadyInUseException>()
                                    .Or<EntityModifiedException>()
                                    .WaitAndRetry(5,
                                                  item => TimeSpan.FromMilliseconds(200),
                                                  (ex, timeSpan, retryNumber, context) =>
                                                  {
                                                      Log.Information(
                                                          "Set external data failed. ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                                                          ex.GetType(), ex.Message, timeSpan, retryNumber);
                                                  });
            try
            {
                // A successful write clears any cached fallback, so readers go back to the order's
                // stored data.
                retryPolicy.Execute(() => orderExternalData = order.SetExternalData(key, data, operationService));
                order.SetExternalDataToCache<T>(key, null, PluginContext.AppCache);
            }
            catch (RemotingException)
            {
                try
                {
                    retryPolicy.Execute(() => orderExternalData = order.SetExternalData(key, data, PluginContext.Operations));
                    order.SetExternalDataToCache<T>(key, null, PluginContext.AppCache);
                }
                catch (EntityAlreadyInUseException)
                {
                    // Still locked after the retries, so the value goes to the cache, where
                    // GetExternalData reads it first. orderExternalData here still holds the
                    // wrapper built above, because the assignment never completed.
                    order.SetExternalDataToCache(key, orderExternalData, PluginContext.AppCache);
                }
            }
            catch (EntityAlreadyInUseException)
            {
                // Same cache fallback when the given service stays locked.
                order.SetExternalDataToCache(key, orderExternalData, PluginContext.AppCache);
            }
            catch ( Exception ex )
            {
                Log.Error(ex, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}",
                                 order.Number, order.Id, key, orderExternalData, ex.Message);
                // Every other failure is logged and rethrown to the caller.
                throw;
            }
            return order;
        }
        
        /// <summary>
        /// Записать внешние данные заказа.
        /// </summary>
        /// <typeparam name="T">Тип записываемых данных во внешних данных заказа.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ внешних данных заказа.</param>
        /// <param name="data">Данные для записи.</param>
        /// <param name="operationService">Интерфейс сервиса взаимодействия с API iiko Front</param>
        /// <returns>Заказ с записанными данными.</returns>
        public static OrderExternalData<T> SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService)
        {
            if ( order == null )
                return null;

            // Edits are made against the latest revision, not the instance passed in.
            order = order.GetCurrentVersion();

            
            var orderExternalData = new OrderExternalData<T> { Data = data };
            var jsonOrderExternalData = orderExternalData.ToJson(Formatting.None);

            try
            {
                var editSession = operationService.CreateEditSession();
                editSession.AddOrderExternalData(key, jsonOrderExternalData, true, order);
                editSession.SubmitChanges(operationService);
            }
            catch (RemotingException exception)
            {
                Log.Information(exception.Message);
                var editSession = PluginContext.Operations.CreateEditSession();
                editSession.AddOrderExternalData(key, jsonOrderExternalData, true, order);
                editSession.SubmitChanges(PluginContext.Operations);
            }
            Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", 
                            order.Number, order.Id, key, orderExternalData);
            
            return orderExternalData;
        }

        /// <summary>
        /// Получить внешние данные заказа
        /// </summary>
        /// <typeparam name="T">Тип получаемых данных во внешних данных заказа.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ данных.</param>
        /// <returns>Полученные данные.</returns>
        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // The cache is read first, so a value cached while the order was locked wins over the
            // order's stored data until the cache entry is cleared or expires.
            var orderExternalDatum = order.GetExternalDataFromCache<T>(key, PluginContext.AppCache);
            if (orderExternalDatum == null)
            {
                try
                {
                    // A missing key becomes "{}", which gives a wrapper whose Data is the default
                    // of T.
                    var dataJson = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) ?? "{}";
                    orderExternalDatum = dataJson.FromJson<OrderExternalData<T>>();
                }
                catch (EntityNotFoundException)
                {
                    // An unknown order also yields the default of T.
                    return default;
                }
            }
            else
            {
                return orderExternalDatum.Data;
            }

            return orderExternalDatum.Data;
        }
    }
}
