using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PalWorldSettingsDesktop.Tests
{
    public class ChannelTests
    {
        private const string Full = "{\"providerName\":\"渠道\",\"watermark\":\"水印\",\"ads\":[{\"title\":\"标题\",\"body\":\"正文\",\"url\":\"http://example.invalid/\",\"imageUrl\":\"http://example.invalid/a.png\"},{\"title\":\"二\"}]}";

        [Fact]
        public void FromJsonReadsTheChannelAndItsAds()
        {
            var channel = ChannelConfig.FromJson(Full);
            Assert.Equal("渠道", channel.ProviderName);
            Assert.Equal("水印", channel.Watermark);
            Assert.Equal(2, channel.Ads.Count);
            Assert.Equal("正文", channel.Ads[0].Body);
            Assert.Equal("http://example.invalid/a.png", channel.Ads[0].ImageUrl);
            Assert.Equal(string.Empty, channel.Ads[1].ImageUrl);

            var plain = ChannelConfig.FromJson(Template.Resource("channel.json"));
            Assert.False(string.IsNullOrWhiteSpace(plain.ProviderName));
            Assert.Empty(plain.Ads);
            Assert.Empty(ChannelConfig.FromJson("{\"providerName\":\"x\"}").Ads);
        }

        [Fact]
        public void RefreshReachesTheOwnerAndTheCache()
        {
            var cache = Path.Combine(ConfigHome.Root, "PalWorldSettings", "channel-cache.json");
            using (var listener = new HttpListener())
            using (var owner = new Control())
            {
                // The test project's App.config points ChannelConfigUrl at this port.
                listener.Prefixes.Add("http://127.0.0.1:18787/");
                listener.Start();
                listener.BeginGetContext(delegate (IAsyncResult result)
                {
                    var context = listener.EndGetContext(result);
                    var body = Encoding.UTF8.GetBytes(Full);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                owner.CreateControl();
                ChannelConfig updated = null;
                int thread = 0;
                RemoteChannelConfig.RefreshAsync(owner, delegate (ChannelConfig channel) { updated = channel; thread = Thread.CurrentThread.ManagedThreadId; });
                var clock = Stopwatch.StartNew();
                while (updated == null && clock.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                Assert.NotNull(updated);
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
                Assert.Equal(2, updated.Ads.Count);
                Assert.Equal("水印", RemoteChannelConfig.ReadCache().Watermark);
            }

            File.WriteAllText(cache, "{broken");
            Assert.Null(RemoteChannelConfig.ReadCache());
        }
    }
}
