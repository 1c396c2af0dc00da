using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PalWorldSettingsDesktop
{
    internal sealed class AdItem
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Url { get; set; }
        public string ImageUrl { get; set; }
    }

    internal sealed class ChannelConfig
    {
        public string ProviderName { get; set; }
        public string Watermark { get; set; }
        public List<AdItem> Ads { get; set; }

        public static ChannelConfig FromJson(string json)
        {
            var root = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
            if (root == null)
            {
                throw new FormatException("渠道配置不是 JSON 对象。");
            }
            var config = new ChannelConfig { ProviderName = Text(root, "providerName"), Watermark = Text(root, "watermark"), Ads = new List<AdItem>() };
            object ads;
            if (root.TryGetValue("ads", out ads) && ads is IEnumerable)
            {
                foreach (var entry in (IEnumerable)ads)
                {
                    var ad = entry as IDictionary<string, object>;
                    if (ad == null)
                    {
                        continue;
                    }
                    config.Ads.Add(new AdItem { Title = Text(ad, "title"), Body = Text(ad, "body"), Url = Text(ad, "url"), ImageUrl = Text(ad, "imageUrl") });
                }
            }
            return config;
        }

        private static string Text(IDictionary<string, object> source, string name)
        {
            object value;
            return source.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : string.Empty;
        }
    }
}
