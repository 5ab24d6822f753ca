/*
 * Every tick finds order revisions not yet sent and sends each order with its client. After an
 * answer that is not an error, it also sends the guest phone and a bonus limit. The _sentRevisions
 * list is the shared state. The first tick fills it with every revision already present, so
 * existing orders are not resent, and later ticks send only revisions missing from it. Nothing is
 * sent while the connection is disabled or the configured token fails validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Awesome.Worker.Base;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Workers;

/// <summary>
/// SendOrdersWorker
/// </summary>
public class SendOrdersToBitWorker : BaseWorker
{
	/// <summary>
	/// Хранит массив отправленных ревизий для отслеживания оставшихся после перебоев в пинге заказов для передачи через резервный механизм.
	/// </summary>
	private List<int>? _sentRevisions;

	public SendOrdersToBitWorker(TimeSpan interval, bool isRun = true) : base(nameof(SendOrdersToBitWorker), interval, isRun, Log.Logger)
	{
	}

	/// <summary>
	/// Delivery orders carry their own client and phone. Other orders use the first customer id, or
	/// Guid.Empty when there is none, together with that client's main phone or an empty string.
	/// </summary>
	private void SendOrder(IOrder order)
	{
		if (order is IDeliveryOrder deliveryOrder)
		{
			SendOrder(deliveryOrder, deliveryOrder.Client, deliveryOrder.Phone);
		}
		else
		{
			var id = order.CustomerIds?.FirstOrDefault() ?? Guid.Empty;
			var client = PluginContext.Operations.TryGetClientById(id);
			var phone = client?.Phones?.FirstOrDefault(item => item.IsMain)?.Value ?? string.Empty;

			SendOrder(order, client!, phone);
		}
	}

	/// <summary>
	/// Each step has its own try, so a failed guest send does not stop the bonus limit from being
	/// sent.
	/// </summary>
	private void SuccessSentOrderAction(IOrder order, string phone)
	{
		// Отправка гостя (номера телефона)
		try
		{
			if (!string.IsNullOrWhiteSpace(phone))
			{
				// The plus sign is stripped, so "+79001234567" is sent as "79001234567".
				PluginContext.OrdersClient.SetGuest(order.Id, phone.Replace("+", ""));
				Log.Information(
					"Guest number {GuestNumber} for order {OrderId} with revision {Revision} has been sent.", phone, order.Id,
					order.Revision);
			}
		}
		catch (Exception exception)
		{
			Log.Error(exception, exception.Message);
		}

		// Отправка бонусного лимита
		try
		{
			// Если интеграция не включена, лимит не отправляем
			if (PluginContext.PosConfig?.IsEnabled == true && order != null && order.CustomerIds.Any())
			{
				var maxSum = 0.01m;

				// A missing reserve becomes 0.01, which is positive, so the payment limit is
				// consulted only when the reserve is zero or negative. A missing payment limit
				// also falls back to 0.01.
				var pointsReserve = order.GetPointsReserve() ?? 0.01m;
				if (pointsReserve > 0)
				{
					maxSum = pointsReserve;
				}
				else
				{
					maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.01m;
				}

				PluginContext.OrdersClient.SetBonusLimit(order.Id, maxSum);
				Log.Information(
					"Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has been sent.", maxSum, order.Id,
					order.Revision);
			}
		}
		catch (Exception exception)
		{
			Log.Information(exception, "Не удалось получить бонусные лимиты для отправки из-за ошибки: {ErrorMessage}", exception.Message);
		}
	}

	private void SendOrder(IOrder order, IClient client, string phone)
	{
		// Отправка заказа
		var answer = PluginContext.OrdersClient.SetOrder(order.ToJson(client));
		// A null answer or an Error code skips the guest and bonus steps without throwing.
		if (answer != null && answer.StatusCode != SetOrderResponseCode.Error)
		{
			Log.Information("Order {OrderId} with revision {Revision} has been sent.", order.Id, order.Revision);
			SuccessSentOrderAction(order, phone);
		}
	}

	public override void Elapsed()
	{
		try
		{
			// Если соединение выключено
			if (!PluginContext.ConnectionConfig.Enable)
			{
				return;
			}

			// Заполняем отправленые ревизии в первич порядке из всех имеющихся ревизий
			if (_sentRevisions is null)
			{
				// Seeding runs before the token check, so revisions present at the first tick are
				// skipped even if the token becomes valid only later.
				_sentRevisions = PluginContext.Operations.GetOrders().Select(item => item.Revision).ToList();
			}

			// Если нет токена в конфигурации то ничего не делаем
			if (!new BitTokenValidationRule().Validate(PluginContext.BeInTouchConfig.Token).IsValid)
			{
				return;
			}
			PluginContext.Operations
				.GetOrders()
				.Where(item => !_sentRevisions.Contains(item.Revision))
				.Where(item => item.OpenTime.AddSeconds(20) < DateTime.Now)
				.ToList()
				.ForEach(order =>
				{
					try
					{
						Logger.Information("Найдена не отправленная версия ({Revision}) заказа {OrderNum}:{OrderId}", order.Revision, order.Number, order.Id);
						SendOrder(order);
						// The revision is recorded whenever SendOrder returns, including after a
						// rejected answer. Only an exception leaves it unrecorded, so the next
						// tick tries it again.
						_sentRevisions.Add(order.Revision);
					}
					catch (Exception exception)
					{
						Logger.Error(exception,
							"Отправка информации резервным методом о заказа завершилась ошибкой: {ErrorMessage}\n" + " Order Id: {OrderId}\n" + " Order Revision: {OrderRevision}",
							exception.Message, order.Id, order.Revision);
					}
				});
		}
		catch (Exception exception)
		{
			Logger.Error(exception, exception.Message);
		}
	}
}
