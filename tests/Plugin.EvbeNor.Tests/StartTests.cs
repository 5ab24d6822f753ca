using System;
using System.IO;
using System.Linq;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Xunit;

namespace Plugin.EvbeNor.Tests
{
    // Job 1 (start and stop) and job 2 (settings files).
    public class StartTests
    {
        [Fact]
        public void EntryPoint_StartsTheLoggerIntoTheFrontLog_AndStopsAtMainRunWithoutWpf()
        {
            var front = Harness.Front();

            // Outside a WPF host the entry point is expected to throw TypeLoadException, yet the
            // logger it sets up must already be writing.
            var exception = Record.Exception(() => new Plugin.EntryPoint());

            Assert.IsType<TypeLoadException>(exception);
            Serilog.Log.Warning("after start {Value}", 42);
            Assert.Contains(front.Log.Lines, line => line.Contains("WARN after start 42"));
        }

        [Fact]
        public void Start_ConnectsToBit_TakesConnectionAndPosSettings_AndOpensTheActionChannel()
        {
            var front = Harness.Front();
            var subscribers = Harness.CableSubscribers();

            var answer = EvbeNorConnectHelper.Connect();
            PluginContext.BeInTouchActionHandler.Connect();

            Assert.True(answer.IsSuccess);
            Assert.True(PluginContext.ConnectionConfig.Enable);
            Assert.Equal("BIT-0001", PluginContext.ConnectionConfig.RestaurantCode);
            Assert.Equal(Harness.JoinUsUrl, PluginContext.ConnectionConfig.JoinUsUrl);
            // The key is compared only by its opening characters.
            Assert.StartsWith("oNu7l9V0", PluginContext.ConnectionConfig.Key);
            Assert.Equal(Guid.Parse("729da68e-faa3-4374-a2fa-ac541aa4556b"), PluginContext.PosConfig.WalletId);
            Assert.Equal("bit-pos", PluginContext.PosConfig.Login);
            Assert.Equal("pos-secret-7001", PluginContext.PosConfig.Password);
            // The POS settings file line in the log must not show the password.
            Assert.DoesNotContain(front.Log.Lines, line => line.Contains("pos_config.xml") && line.Contains("pos-secret-7001"));
            Assert.True(Harness.Eventually(() => Harness.CableSubscribers() > subscribers));
            // Closed so the channel does not outlive this test.
            PluginContext.BeInTouchActionHandler.Close();
        }

        [Fact]
        public void Start_WithAnUnknownToken_LeavesTheConnectionDisabled()
        {
            Harness.Front(Guid.NewGuid().ToString());

            Assert.False(EvbeNorConnectHelper.Connect().IsSuccess);
            Assert.False(PluginContext.ConnectionConfig.Enable);
        }

        [Fact]
        public void Stop_DisconnectsFromBit()
        {
            Harness.Front();
            // Counted first because earlier tests may already have disconnected.
            var before = Harness.Received("disconnect").Length;

            Main.Stop();

            Assert.Equal(before + 1, Harness.Received("disconnect").Length);
        }

        [Fact]
        public void Settings_LocalFileElseBaseFileBesideThePluginElseDefaults()
        {
            var front = Harness.Front();
            var local = Path.Combine(front.ConfigsDirectory, "web_server_config.xml");
            var beside = Path.Combine(Path.GetDirectoryName(typeof(PluginContext).Assembly.Location), "base.web_server_config.xml");

            // With neither a local nor a base file, the helper falls back to port 9002 and writes
            // the local file.
            Assert.Equal(9002, new WebServerConfigHelper().Load().Port);
            Assert.True(File.Exists(local));

            File.Delete(local);
            // The base file sits beside the plug-in's assembly, and the local file is gone, so
            // this file's 9100 is used.
            File.WriteAllText(beside, "<WebServerConfig><Port>9100</Port></WebServerConfig>");
            try
            {
                Assert.Equal(9100, new WebServerConfigHelper().Load().Port);
                // Reading local here relies on the previous Load having written it again from the
                // base file. The edited 9200 must then win over the base's 9100.
                File.WriteAllText(local, File.ReadAllText(local).Replace("9100", "9200"));
                Assert.Equal(9200, new WebServerConfigHelper().Load().Port);
            }
            finally
            {
                // Removed so other tests fall back to the defaults again.
                File.Delete(beside);
            }
        }

        [Fact]
        public void Settings_TokenFromTheRegistryWhenTheFileHasNone()
        {
            // The config file is written with an empty token, leaving only the registry to supply
            // one.
            Harness.Front(string.Empty);
            var registry = new Plugin.EvbeNor.App.Registry.Registry();
            registry.WriteRegistryValue("token", Harness.Token);
            try
            {
                // "dev" selects the development server address.
                var config = new EvbeNorConfigHelper().Load("dev");

                Assert.Equal(Harness.Token, config.Token);
                Assert.Equal(EvbeNorConfigHelper.DevServer, config.Server);
            }
            finally
            {
                // Reset so the registry value does not leak into other tests.
                registry.WriteRegistryValue("token", string.Empty);
            }
        }
    }
}
