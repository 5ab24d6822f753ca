using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Handlers;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 6: order events.
    public class OrderEventTests
    {
        [Fact]
        public void OrderChange_MakesTheOrderItsOwnParent()
        {
            var front = Harness.Front();
            // The handler lives only inside this block, so its reactions are tied to this test's
            // front.
            using (new OrderChangedHandler())
            {
                var order = front.CreateOrder(("Пицца", 500m, 1m));

                // Polled rather than checked once because the parent id is expected to appear
                // after CreateOrder returns, and the order is re-read with GetCurrentVersion on
                // each poll.
                Assert.True(Harness.Eventually(() => order.GetCurrentVersion().GetParentId() == order.Id));
            }
        }

        [Fact]
        public void Bill_StoresThePaymentLimit_AndPrintsTheQrAndCodeAtTheFoot()
        {
            var front = Harness.Front();
            using (new OrderChangedHandler())
            {
                var order = front.CreateOrder(("Пицца", 500m, 1m));

                front.Bill(order.Id);

                var code = "BIT-0001" + order.GetOrderCode();
                var foot = front.BillCheques.Single(item => item.OrderId == order.Id).Cheque.AfterFooter;
                Assert.Equal($"{Harness.JoinUsUrl}?order_code={code}", (string)foot.Element("qrcode"));
                Assert.Contains(foot.Descendants("f2"), item => item.Value == "BIT-0001#" + order.GetOrderCode());
                // The limit equals the order's whole sum: one pizza at 500.
                Assert.Equal(500m, order.GetCurrentVersion().GetMainPaymentLimit().MaxSum);
            }
        }

        [Fact]
        public void Bill_OfAnOrderWithAGuest_HasNothingAtTheFoot_AndWithoutAJoinUsUrl_AnEmptyFoot()
        {
            var front = Harness.Front();
            using (new OrderChangedHandler())
            {
                var order = front.CreateOrder(("Пицца", 500m, 1m));
                front.AddGuest(order.Id, "Гость", Harness.Phone);
                var anonymous = front.CreateOrder(("Чай", 100m, 1m));

                front.Bill(order.Id);
                // Cleared only after the first bill, so the first foot is shaped by the guest
                // alone and the second by the missing join-us URL.
                PluginContext.ConnectionConfig.JoinUsUrl = string.Empty;
                front.Bill(anonymous.Id);

                // The guest's order gets no AfterFooter at all, while the anonymous one gets an
                // empty element.
                Assert.Null(front.BillCheques.Single(item => item.OrderId == order.Id).Cheque.AfterFooter);
                Assert.Empty(front.BillCheques.Single(item => item.OrderId == anonymous.Id).Cheque.AfterFooter.Nodes());
            }
        }

        [Fact]
        public void OrderCode_MixesTheOrderNumberWithTheSessionDate()
        {
            var front = Harness.Front();
            // A fixed clock gives day 7 and month 3, the 7 + 300 in the expected value.
            front.Now = () => new DateTime(2026, 3, 7, 10, 0, 0);
            front.OpenCafeSession();
            var order = front.CreateOrder(("Пицца", 500m, 1m));

            // (number + day + month * 100) % 10000 as four digits, taken in the order 2, 4, 1, 3
            var digits = ((order.Number + 7 + 300) % 10000).ToString("0000");
            // Example: for order number 1, (1 + 307) % 10000 = 308 gives "0308", and digits 2, 4,
            // 1, 3 give "3800".
            Assert.Equal($"{digits[1]}{digits[3]}{digits[0]}{digits[2]}", order.GetOrderCode());
        }

        [Fact]
        public void StornoAndDelete_DeleteTheOrdersAtBit_AndSplitIsLogged()
        {
            var front = Harness.Front();
            using (new OrderChangedHandler())
            {
                var stornoed = front.CreateOrder(("Пицца", 500m, 1m));
                front.PayAndClose(stornoed.Id);
                var deleted = front.CreateOrder(("Чай", 100m, 1m));
                var split = front.CreateOrder(("Пицца", 500m, 1m), ("Чай", 100m, 1m));

                // Storno returns a new order, and its id is expected at BiT's delete route as
                // well.
                var storno = front.Storno(stornoed.Id);
                front.DeleteOrder(deleted.Id);
                front.SplitByCashRegisters(split.Id);

                // Each of the three ids must reach the delete route. The split order is only
                // checked for its log line.
                Assert.True(Harness.Eventually(() => new[] { stornoed.Id, storno.Id, deleted.Id }.All(id => Harness.Received("delete", id).Any())));
                Assert.True(Harness.Eventually(() => front.Log.Lines.Any(line => line.Contains("был разделен"))));
            }
        }
    }
}
