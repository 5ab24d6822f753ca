using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Plugin.EvbeNor.App.Workers;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 5: the workers of the main terminal.
    public class WorkerTests
    {
        [Fact]
        public void Workers_SendNewOrders_RestartTheWebServer_AndSendTheLastDaysClosedOrders()
        {
            var front = Harness.Front();
            // Two days back puts this closed order outside the window of recent closed orders sent
            // to BiT.
            front.Now = () => DateTime.Now.AddDays(-2);
            var old = front.CreateOrder(("Чай", 100m, 1m));
            front.PayAndClose(old.Id);
            front.Now = () => DateTime.Now.AddHours(-1);
            var closed = front.CreateOrder(("Чай", 100m, 1m));
            front.PayAndClose(closed.Id);
            var order = front.CreateOrder(("Пицца", 500m, 1m));
            front.AddGuest(order.Id, "Гость", Harness.Phone);
            // Workers.Initialize pushes its subscriptions here so the test can dispose them.
            var subscriptions = new Stack<IDisposable>();

            Workers.Initialize(subscriptions);
            try
            {
                // a revision made after the worker's first look at the orders is sent
                for (var second = 0; second < 20 && !Harness.Received("order", order.Id).Any(); second++)
                {
                    front.AddItem(order.Id, "Хлеб", 10m, 1m);
                    Thread.Sleep(1000);
                }
                Assert.True(Harness.Eventually(() => Harness.Received("guest", order.Id).Any()));
                // The bonus limit for the guest's order must arrive exactly once.
                Assert.Single(Harness.Received("bonus_limit", order.Id));
                Assert.NotEmpty(Harness.Received("order_groups", closed.Id));
                Assert.Empty(Harness.Received("order_groups", old.Id));
                Assert.True(Harness.Eventually(() =>
                {
                    // The request fails with an AggregateException from .Result until the
                    // restarted server listens on 9002.
                    try { return new HttpClient().GetAsync($"http://127.0.0.1:9002/orders?token={Harness.Token}").Result.IsSuccessStatusCode; }
                    catch (AggregateException) { return false; }
                }));
            }
            finally
            {
                // Disposes the subscription pushed last. The server is stopped separately.
                subscriptions.Pop().Dispose();
                PluginContext.WebServerHandler.Stop();
            }
        }

        [Fact]
        public void SendOrders_SendsEachRevisionOnce()
        {
            var front = Harness.Front();
            front.Now = () => DateTime.Now.AddMinutes(-1);
            var worker = new SendOrdersToBitWorker(TimeSpan.FromHours(1), false);
            // The first tick runs before the order exists, so the order counts as new on the next
            // tick.
            worker.Elapsed();
            var order = front.CreateOrder(("Пицца", 500m, 1m));

            worker.Elapsed();
            // The second tick finds no new revision, so the order must be sent just once.
            worker.Elapsed();

            Assert.Single(Harness.Received("order", order.Id));
        }
    }
}
