/*
 * Creates the three background workers with intervals of 5 seconds, 1 hour and 2 hours. It pushes
 * them as one CompositeDisposable, so disposing that single entry disposes all three.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Workers;

/// <summary>
/// Workers
/// </summary>
public static class Workers
{
	public static void Initialize(Stack<IDisposable> subscriptions)
	{
		subscriptions.Push(new CompositeDisposable(new IDisposable[]
		{
			new SendOrdersToBitWorker(TimeSpan.FromSeconds(5)),
			new WebServerRestartWorker(TimeSpan.FromHours(1)),
			new LoadClosedOrdersWorker(TimeSpan.FromHours(2)),
		}));
	}
}
