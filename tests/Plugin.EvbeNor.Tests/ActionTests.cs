/*
 * Checks how the plug-in acts on BiT actions pushed through Harness. Each test builds orders on
 * the front from Harness.Front(), pushes actions tagged with fresh transaction ids, and waits
 * until replies for those ids reach the "cable" channel. It then checks the orders' current
 * versions and what else the harness received. xUnit makes a new instance for each test, so every
 * test connects and closes its own action handler.
 */
using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 4: BiT actions over ActionCable.
    public class ActionTests : IDisposable
    {
        private readonly Front _front;

        /// <summary>
        /// Connects the action handler before any test pushes an action, then waits until the cable
        /// subscriber count rises above the one read before Connect, so no push goes out before the
        /// handler subscribes.
        /// </summary>
        public ActionTests()
        {
            _front = Harness.Front();
            var subscribers = Harness.CableSubscribers();
            PluginContext.BeInTouchActionHandler.Connect();
            Assert.True(Harness.Eventually(() => Harness.CableSubscribers() > subscribers));
        }

        public void Dispose() => PluginContext.BeInTouchActionHandler.Close();

        /// <summary>
        /// True once any item received on "cable" for this transaction has a body whose text
        /// contains the action name. Success replies end in "_info" and failures in "_exception".
        /// </summary>
        private static bool Replied(Guid transactionId, string action) =>
            Harness.Received("cable", transactionId).Any(item => item["body"].ToString().Contains(action));

        [Fact]
        public void UpdatePosProperties_ChangesThePosSettings()
        {
            // The payload leaves out the login, so the Login assert checks that a field not pushed
            // keeps its value.
            Harness.Push("update_pos_properties", new { pos_address = "127.0.0.1", pos_port = 7009, pos_enabled = false });

            Assert.True(Harness.Eventually(() => PluginContext.PosConfig.Port == 7009));
            Assert.False(PluginContext.PosConfig.IsEnabled);
            Assert.Equal("bit-pos", PluginContext.PosConfig.Login);
            Assert.True(Harness.Eventually(() => _front.Log.Lines.Any(line => line.Contains("Перезапуск PosApi"))));
            // The restart log line must not include this string, so the new settings are logged
            // without it.
            Assert.DoesNotContain(_front.Log.Lines, line => line.Contains("Перезапуск PosApi") && line.Contains("pos-secret-7001"));
        }

        [Fact]
        public void BonusesSpend_MarksTheOrder_OrEverySplitPart_AndReplies()
        {
            var order = _front.CreateOrder(("Пицца", 500m, 2m));
            var split = _front.CreateOrder(("Пицца", 500m, 1m), ("Чай", 100m, 1m));
            // The two items with no groups give one part per item, and SplitByCashRegisters
            // removes split itself from the front. The spend on split.Id can therefore succeed
            // only through its parts.
            split.SetParentId(split.Id, PluginContext.Operations);
            var parts = _front.SplitByCashRegisters(split.Id);
            Guid spend = Guid.NewGuid(), spendSplit = Guid.NewGuid(), spendUnknown = Guid.NewGuid();

            Harness.Push("bonuses_spend", new { transaction_id = spend, order_iiko_id = order.Id });
            Harness.Push("bonuses_spend", new { transaction_id = spendSplit, order_iiko_id = split.Id });
            // An order id no order has, which must get bonuses_spend_exception instead of an info
            // reply.
            Harness.Push("bonuses_spend", new { transaction_id = spendUnknown, order_iiko_id = Guid.NewGuid() });

            Assert.True(Harness.Eventually(() => Replied(spend, "bonuses_spend_info") && Replied(spendSplit, "bonuses_spend_info")));
            Assert.True(Harness.Eventually(() => Replied(spendUnknown, "bonuses_spend_exception")));
            Assert.True(order.GetCurrentVersion().CheckWithBonuses());
            Assert.All(parts, part => Assert.True(part.GetCurrentVersion().CheckWithBonuses()));
        }

        [Fact]
        public void CheckIn_AfterAFailedOne_AddsTheGuest_ReservesPoints_AndRepliesWithTheLimit()
        {
            _front.AddClient("Гость", Harness.Phone);
            var order = _front.CreateOrder(("Пицца", 100m, 2m));
            Guid checkIn = Guid.NewGuid(), checkInUnknownPhone = Guid.NewGuid();

            // No client has this phone, since only Harness.Phone was added, so this check-in fails
            // with check_in_exception before the good one is pushed.
            Harness.Push("check_in", new { transaction_id = checkInUnknownPhone, order_iiko_id = order.Id, guest_phone = "+79009998877" });
            Harness.Push("check_in", new { transaction_id = checkIn, order_iiko_id = order.Id, guest_phone = Harness.Phone });

            Assert.True(Harness.Eventually(() => Replied(checkInUnknownPhone, "check_in_exception") && Replied(checkIn, "check_in_info"), 30));
            // 200 equals the order's sum, 100 × 2. The Single asserts show that the failed
            // check-in added no guest and that only one guest and one bonus_limit went out for the
            // order.
            Assert.Equal(200m, (decimal)Harness.Received("cable", checkIn).Single()["body"]["bonus_limit"]);
            Assert.Equal(200m, order.GetCurrentVersion().GetPointsReserve());
            Assert.Single(order.GetCurrentVersion().CustomerIds);
            Assert.Single(Harness.Received("guest", order.Id));
            Assert.Single(Harness.Received("bonus_limit", order.Id));
        }

        [Fact]
        public void CheckIn_OnASplitOrder_ChecksInEveryPart_AndAnUnknownOrderGetsAnException()
        {
            _front.AddClient("Гость", Harness.Phone);
            var split = _front.CreateOrder(("Пицца", 100m, 1m), ("Чай", 50m, 1m));
            split.SetParentId(split.Id, PluginContext.Operations);
            var parts = _front.SplitByCashRegisters(split.Id);
            Guid checkIn = Guid.NewGuid(), checkInUnknown = Guid.NewGuid();

            Harness.Push("check_in", new { transaction_id = checkIn, order_iiko_id = split.Id, guest_phone = Harness.Phone });
            Harness.Push("check_in", new { transaction_id = checkInUnknown, order_iiko_id = Guid.NewGuid(), guest_phone = Harness.Phone });

            // 30 is passed as Eventually's second argument here, as in the other check-in test.
            Assert.True(Harness.Eventually(() => Replied(checkIn, "check_in_info") && Replied(checkInUnknown, "check_in_exception"), 30));
            // 150 is the sum of both parts, 100 + 50, although the check-in named only the removed
            // parent id.
            Assert.Equal(150m, (decimal)Harness.Received("cable", checkIn).Single()["body"]["bonus_limit"]);
            Assert.All(parts, part => Assert.Single(part.GetCurrentVersion().CustomerIds));
        }
    }
}
