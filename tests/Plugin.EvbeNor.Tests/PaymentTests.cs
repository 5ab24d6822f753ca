using System.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Processors;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 7 (payment screen) and job 8 (cheque task processor), and the points reserve they rest on.
    public class PaymentTests
    {
        [Fact]
        public void PaymentScreen_AddsTheBonusPaymentOfTheReserve_ReplacingAnEarlierOne_OnlyForAnOrderWithBonuses()
        {
            var front = Harness.Front();
            using (new NavigatingScreenHandler())
            {
                var withBonuses = front.CreateOrder(("Чай", 100m, 1m));
                front.AddGuest(withBonuses.Id, "Гость", Harness.Phone);
                // Only this order is marked with bonuses. The other has a guest too but must get
                // no payment.
                withBonuses.AsWithBonuses();
                var without = front.CreateOrder(("Пицца", 500m, 2m));
                front.AddGuest(without.Id, "Гость", Harness.Phone);

                front.GoToPaymentScreen(withBonuses.Id);
                front.CloseOrderScreen();
                // The reserve is capped by the order sum of 100.
                Assert.Equal(100m, ((PaymentItem)withBonuses.GetCurrentVersion().Payments.Single()).Sum);
                front.AddItem(withBonuses.Id, "Пицца", 500m, 1m);
                // After the 500 pizza the sum is 600, and the new reserve of 350 stays under it.
                front.GoToPaymentScreen(withBonuses.Id);
                front.CloseOrderScreen();
                front.GoToPaymentScreen(without.Id);

                // the earlier bonus payment is replaced by one of the new reserve
                var payment = (PaymentItem)withBonuses.GetCurrentVersion().Payments.Single();
                Assert.Equal("Бонусы BeInTouch", payment.Type.Name);
                Assert.Equal(350m, payment.Sum);
                Assert.Empty(without.GetCurrentVersion().Payments);
            }
        }

        [Fact]
        public void PointsReserve_IsTheBalanceLessTheGuestsOtherReserves_WithinLimitAndSum()
        {
            var front = Harness.Front();
            var first = front.CreateOrder(("Пицца", 500m, 1m));
            front.AddGuest(first.Id, "Гость", Harness.Phone);
            var second = front.CreateOrder(("Чай", 100m, 1m));
            front.AddGuest(second.Id, "Гость", Harness.Phone);

            // 350 is under the order sum of 500.
            Assert.Equal(350m, first.CalcPointsReserve(PluginContext.Operations));
            first.SetPointsReserve(300m, PluginContext.Operations);
            // With 300 reserved on the first order, the second gets 350 − 300 = 50.
            Assert.Equal(50m, second.CalcPointsReserve(PluginContext.Operations));
            first.SetPointsReserve(0m, PluginContext.Operations);
            // Once the first reserve is freed, the second gets 100, capped by its own sum.
            Assert.Equal(100m, second.CalcPointsReserve(PluginContext.Operations));
        }

        [Fact]
        public void PaymentLimit_OfAWalletThePosDoesNotKnow_IsZero_AndWithThePosDisabled_IsNotAsked()
        {
            var front = Harness.Front();
            var order = front.CreateOrder(("Пицца", 500m, 1m));
            var other = front.CreateOrder(("Пицца", 500m, 1m));
            // With the POS disabled, no limit is asked for or stored. The POS is enabled again
            // before the first order, so only the wallet differs.
            PluginContext.PosConfig.IsEnabled = false;
            other.UpdatePaymentLimits(PluginContext.Operations);
            PluginContext.PosConfig.IsEnabled = true;
            // A wallet id the POS does not know gives a limit of 0, not an error.
            PluginContext.PosConfig.WalletId = System.Guid.NewGuid();

            order.UpdatePaymentLimits(PluginContext.Operations);

            Assert.Equal(0m, order.GetMainPaymentLimit().MaxSum);
            Assert.Null(other.GetCurrentVersion().GetMainPaymentLimit());
        }

        [Fact]
        public void Cheque_OfAnOrderWithoutAGuest_EndsWithTheLoyaltyQr()
        {
            var front = Harness.Front();
            using (ChequeTaskProcessor.Register())
            {
                var anonymous = front.CreateOrder(("Пицца", 500m, 1m));
                var guest = front.CreateOrder(("Пицца", 500m, 1m));
                front.AddGuest(guest.Id, "Гость", Harness.Phone);

                // Both orders are closed, but only the one without a guest gets a document.
                front.PayAndClose(anonymous.Id);
                front.PayAndClose(guest.Id);

                var document = front.Documents.Single();
                Assert.Equal(anonymous.Id, document.OrderId);
                Assert.Equal(Harness.JoinUsUrl, (string)document.Document.Markup.Element("qrcode"));
            }
        }
    }
}
