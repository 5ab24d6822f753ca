/*
 * Tests the plug-in's local web server through real HTTP calls. The constructor builds a fresh
 * front and starts the server on a test port, and xUnit's Dispose stops it after each test. Get
 * appends the token to every route and parses the body as JSON whatever the status, so error
 * answers can be inspected too. One test sends a malformed request over a raw socket, and one
 * builds a second instance with a different config token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 3: the web server for BiT on the terminal.
    public class WebServerTests : IDisposable
    {
        /// <summary>
        /// Kept apart from 9002, the default port that the worker test waits on.
        /// </summary>
        private const int Port = 19002;
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        private readonly Front _front;

        public WebServerTests() : this(Harness.Token)
        {
        }

        /// <summary>
        /// Private, so only a test can build an instance whose front is configured with another
        /// token.
        /// </summary>
        private WebServerTests(string token)
        {
            _front = Harness.Front(token);
            PluginContext.WebServerHandler.Start(Port);
        }

        public void Dispose() => PluginContext.WebServerHandler.Stop();

        private (HttpStatusCode Status, JToken Body) Get(string route, string token = Harness.Token)
        {
            // The token goes after '?' or '&' depending on whether the route already has a query.
            var response = _http.GetAsync(route + (route.Contains("?") ? "&" : "?") + "token=" + token).Result;
            return (response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }

        [Fact]
        public void Routes_AnswerBehindTheToken()
        {
            var open = _front.CreateOrder(("Пицца", 500m, 1m));
            var closed = _front.CreateOrder(("Чай", 100m, 1m));
            _front.PayAndClose(closed.Id);

            var orders = Get("/orders");
            var payments = Get("/get_payments");

            Assert.Equal(HttpStatusCode.OK, orders.Status);
            // Only the open order is listed. The closed one is left out.
            Assert.Equal(new[] { open.Id }, orders.Body["Data"].Select(item => (Guid)item["Id"]));
            Assert.Contains(payments.Body, item => (string)item["Name"] == "Бонусы BeInTouch");
            // A wrong token is answered with 403, and an unknown route with 501, each with the
            // code repeated in the JSON body.
            var forbidden = Get("/orders", Guid.NewGuid().ToString());
            var unknown = Get("/unknown");

            Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
            Assert.Equal(403, (int)forbidden.Body["code"]);
            Assert.Equal(HttpStatusCode.NotImplemented, unknown.Status);
            Assert.Equal(501, (int)unknown.Body["code"]);
        }

        [Fact]
        public void Routes_AreClosedWhileBitRefusesTheToken()
        {
            // Stops this instance's server first, because the inner instance starts on the same
            // port. xUnit's own Dispose later calls Stop once more.
            Dispose();
            using (new WebServerTests(Guid.NewGuid().ToString()))
            {
                // The query carries the right token, but the front was configured with one BiT
                // refuses, so the routes stay closed.
                Assert.Equal(403, (int)Get("/orders").Body["code"]);
            }
        }

        [Fact]
        public void BadRequests_AndUnknownOrders_AnswerWithTheirCodes()
        {
            string raw;
            // A raw socket is used because HttpClient cannot send a malformed request line.
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes("GARBAGE\r\n\r\n");
                stream.Write(request, 0, request.Length);
                raw = new StreamReader(stream).ReadToEnd();
            }

            // Unlike the other routes, which answer 404 for an unknown order, to_bill answers 500
            // with the exception's name in Error.
            var unknown = Get($"/v1/order/to_bill?order_id={Guid.NewGuid()}");
            var unknownGuest = Get($"/add_guest?orderId={Guid.NewGuid()}&guest={Harness.Phone}");
            var unknownLimits = Get($"/get_bonus_limits?orderId={Guid.NewGuid()}");
            var unknownSet = Get($"/set_order_to_bill?orderId={Guid.NewGuid()}");

            Assert.StartsWith("HTTP/1.1 400 Bad Request", raw);
            Assert.Contains("\"code\":400", raw.Replace(" ", ""));
            Assert.Equal(HttpStatusCode.NotFound, unknownGuest.Status);
            Assert.Equal(HttpStatusCode.NotFound, unknownLimits.Status);
            Assert.Equal(HttpStatusCode.NotFound, unknownSet.Status);
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
            Assert.Equal("EntityNotFoundException", (string)unknown.Body["Error"]);
        }

        [Fact]
        public void AddGuest_TakesAPlainPhone_OrDecryptsTheGuestWithTheConnectionKey_AndChecksTheGuestIn()
        {
            _front.AddClient("Гость", Harness.Phone);
            var plain = _front.CreateOrder(("Чай", 100m, 1m));
            var order = _front.CreateOrder(("Пицца", 500m, 2m));
            // The key holds two base64 parts split by ':', used as the AES key and IV.
            var key = PluginContext.ConnectionConfig.Key.Split(':');
            string guest;
            using (var aes = Aes.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(Harness.Phone);
                // Aes.Create defaults to CBC with PKCS7 padding, so the server must decrypt with
                // the same settings.
                guest = Convert.ToBase64String(aes.CreateEncryptor(Convert.FromBase64String(key[0]), Convert.FromBase64String(key[1])).TransformFinalBlock(bytes, 0, bytes.Length));
            }

            // Escaped because base64 text can hold '+', '/' and '='.
            var answer = Get($"/add_guest?orderId={order.Id}&guest={Uri.EscapeDataString(guest)}");

            Assert.Equal(HttpStatusCode.OK, answer.Status);
            order = order.GetCurrentVersion();
            Assert.Equal(_front.Clients.Single().Id, order.CustomerIds.Single());
            // The reserve is checked on the billed amount of 1000 (two pizzas at 500).
            Assert.Equal(350m, order.GetPointsReserve());
            // A plain phone works too, and it links the same client as the decrypted one.
            Assert.Equal(HttpStatusCode.OK, Get($"/add_guest?orderId={plain.Id}&guest={Harness.Phone}").Status);
            Assert.Equal(order.CustomerIds, plain.GetCurrentVersion().CustomerIds);
        }

        [Fact]
        public void PaymentLimit_AndBonusesSpend_AnswerThePosLimits()
        {
            var order = _front.CreateOrder(("Пицца", 500m, 2m));

            var limit = Get($"/v1/order/payment_limit?order_id={order.Id}");
            var spend = Get($"/bonuses_spend?orderId={order.Id}");

            Assert.Equal(500m, (decimal)limit.Body["Result"]["PaymentLimit"]["Result"]["MaxSum"]);
            // With no matching wallet, the deposit part holds an error name instead of a result.
            Assert.Equal("WalletIdNotFoundException", (string)limit.Body["Result"]["DepositPaymentLimit"]["Error"]);
            Assert.Equal(500m, (decimal)spend.Body["Result"]["PaymentLimit"]["Result"]["MaxSum"]);
            // bonuses_spend also marks the order as being paid with bonuses.
            Assert.True(order.GetCurrentVersion().CheckWithBonuses());
        }

        [Fact]
        public void ToBill_PrintsTheBillOnce_AndOldBonusLimitsWantABill()
        {
            var first = _front.CreateOrder(("Пицца", 500m, 1m));
            var second = _front.CreateOrder(("Чай", 100m, 1m));

            var before = Get($"/get_bonus_limits?orderId={first.Id}");
            var billed = Get($"/v1/order/to_bill?order_id={first.Id}");
            var again = Get($"/v1/order/to_bill?order_id={first.Id}");
            var set = Get($"/set_order_to_bill?orderId={second.Id}");

            // The old route reports status 505 in Data while the order has no bill yet.
            Assert.Equal(505, (int)before.Body["Data"]["Status"]);
            Assert.Equal(HttpStatusCode.OK, billed.Status);
            // A second to_bill of the same order is refused with 400, so the bill prints once.
            Assert.Equal(HttpStatusCode.BadRequest, again.Status);
            Assert.Equal(HttpStatusCode.OK, set.Status);
            Assert.Equal(OrderStatus.Bill, first.GetCurrentVersion().Status);
            Assert.Equal(OrderStatus.Bill, second.GetCurrentVersion().Status);
        }
    }
}
