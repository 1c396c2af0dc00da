using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PalWorldSettingsDesktop
{
    internal static class RemoteChannelConfig
    {
        private static string CachePath
        {
            get { return Path.Combine(AppSettings.Folder, "channel-cache.json"); }
        }

        public static void RefreshAsync(Control owner, Action<ChannelConfig> onUpdated)
        {
            var url = ConfigurationManager.AppSettings["ChannelConfigUrl"];
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    string json;
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        json = client.DownloadString(url);
                    }
                    var updated = ChannelConfig.FromJson(json);
                    Directory.CreateDirectory(AppSettings.Folder);
                    File.WriteAllText(CachePath, json, new UTF8Encoding(false));
                    if (!owner.IsDisposed && owner.IsHandleCreated)
                    {
                        owner.BeginInvoke(onUpdated, updated);
                    }
                }
                catch
                {
                    // 远程渠道不可用时保持当前渠道。
                }
            });
        }

        public static ChannelConfig ReadCache()
        {
            try
            {
                return File.Exists(CachePath) ? ChannelConfig.FromJson(File.ReadAllText(CachePath, Encoding.UTF8)) : null;
            }
            catch
            {
                return null;
            }
        }

        public static Image DownloadImage(string url)
        {
            using (var client = new WebClient())
            using (var stream = new MemoryStream(client.DownloadData(url)))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
