/*
 * Checks the small parts the jobs rest on: query parsing with fallback defaults, the token
 * validation rule, and the Serilog sink that writes into the front's log.
 */
using System;
using Plugin.EvbeNor.App.WebServer.Base;
using Plugin.EvbeNor.App.Wpf.ValidationRules;
using Serilog;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // The small rules the jobs rest on: request parameters, the token rule, the iiko log sink.
    public class RuleTests
    {
        [Fact]
        public void RequestParams_KeepPlusSigns_AndFallBackToDefaultsOnBadValues()
        {
            var id = Guid.NewGuid();
            // The query holds a literal '+', an escaped space, a bad port and a flag with no
            // value.
            using (var request = RequestParams.Parse($"/add_guest?guest=+7900%20123&orderId={id}&port=x&flag"))
            {
                Assert.Equal("/add_guest", request.Route);
                // The '+' stays a plus rather than turning into a space, while %20 becomes a
                // space.
                Assert.Equal("+7900 123", request.GetParam("guest", string.Empty));
                Assert.Equal(id, request.GetParam("orderId", Guid.Empty));
                // "x" does not parse as a number, so the default 9002 comes back. The bare flag
                // also keeps its default.
                Assert.Equal(9002, request.GetParam("port", 9002));
                Assert.True(request.GetParam("flag", true));
                Assert.Null(request.GetParam("missing", null));
            }
            using (var twice = RequestParams.Parse($"/orders?orderId=x&orderId={id}"))
            {
                // With the key given twice, the unparseable first value must not hide the valid
                // second one.
                Assert.Equal(id, twice.GetParam("orderId", Guid.Empty));
            }
        }

        [Fact]
        public void BitToken_MustBeAGuid()
        {
            var rule = new BitTokenValidationRule();

            Assert.True(rule.Validate(Harness.Token).IsValid);
            Assert.False(rule.Validate("not-a-token").IsValid);
            Assert.False(rule.Validate(null).IsValid);
            // A Guid object, as opposed to its string form, is rejected.
            Assert.False(rule.Validate(Guid.NewGuid()).IsValid);
        }

        [Fact]
        public void IikoSink_WritesEachLevelToTheFrontLog()
        {
            var front = Harness.Front();

            Log.Information("info {N}", 1);
            Log.Error(new InvalidOperationException("boom"), "error {N}", 2);

            Assert.Contains(front.Log.Lines, line => line.Contains("INFO info 1"));
            // The error line must carry both the formatted message and the exception's message.
            Assert.Contains(front.Log.Lines, line => line.Contains("ERROR error 2") && line.Contains("boom"));
        }
    }
}
