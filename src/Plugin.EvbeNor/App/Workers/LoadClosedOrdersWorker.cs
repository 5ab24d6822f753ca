/*
 * On each timer tick, and only while the connection is enabled, collects closed orders opened
 * within the last day and hands them to the orders client as order groups, then logs the window
 * and the count. Any exception is logged and ends the tick.
 */
using System;
using System.Linq;
using Awesome.Worker.Base;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Workers;

/// <summary>
/// LoadClosedOrdersWorker
/// </summary>
public class LoadClosedOrdersWorker : BaseWorker
{
	public LoadClosedOrdersWorker(TimeSpan interval, bool isRun = true) : base(nameof(LoadClosedOrdersWorker), interval, isRun, Log.Logger)
	{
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
			var to = DateTime.Now;
			// The window is a rolling 24 hours ending now, so a tick at 10:00 covers orders opened
			// since 10:00 the day before.
			var from = to.AddDays(-1);

			var orders = PluginContext
				.Operations
				.GetOrders()
				.Where(item => item.Status == OrderStatus.Closed)
				.Where(x => x.OpenTime >= from && x.OpenTime <= to);

			PluginContext.OrdersClient.SetOrderGroups(orders, PluginContext.Operations, exceptGuestOrders: false, fullOrderGroups: false);

			Log.Information("Send orders: [ {From}, {To} ]\n" + "  Orders count: {OrdersCount}", from, to, orders.Count());

		}
		catch (Exception exception)
		{
			Log.Error(exception, exception.Message);
		}
	}
}
