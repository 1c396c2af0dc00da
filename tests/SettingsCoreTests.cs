using System;
using System.Linq;
using Xunit;

namespace PalWorldSettingsDesktop.Tests
{
    public class SettingsCoreTests
    {
        [Fact]
        public void MergeMarksChangedMissingAndExtraKeysWithTheTemplatesNames()
        {
            var server = Template.Resource("DefaultPalWorldSettings.ini")
                .Replace("ExpRate=1.000000", "ExpRate=2")
                .Replace("bIsPvP=False,", string.Empty)
                .Replace("ServerName=", "CustomKey=42,ServerName=");

            var rows = Template.Merge(server);

            Assert.Equal(90, rows.Count);
            Assert.All(rows.Where(row => !row.IsExtra), row => Assert.NotEqual(row.Key, row.Label));
            var exp = rows.Single(row => row.Key == "ExpRate");
            Assert.Equal("经验倍率", exp.Label);
            Assert.Equal("2.000000", exp.Value);
            Assert.Equal("已修改", exp.Status);
            var pvp = rows.Single(row => row.Key == "bIsPvP");
            Assert.Equal("已补齐", pvp.Status);
            Assert.Equal("False", pvp.Value);
            Assert.Equal("默认", rows.Single(row => row.Key == "DayTimeSpeedRate").Status);
            var extra = rows.Last();
            Assert.Equal("CustomKey", extra.Key);
            Assert.Equal("42", extra.Value);
            Assert.Equal("额外", extra.Status);

            var withoutFile = Template.Merge(string.Empty);
            Assert.Equal(89, withoutFile.Count);
            Assert.All(withoutFile, row => Assert.Equal("默认", row.Status));
        }

        [Fact]
        public void FileWithoutOptionSettingsIsRefused()
        {
            var error = Assert.Throws<InvalidOperationException>(() => Template.Merge("[/Script/Pal.PalGameWorldSettings]\r\nExpRate=2\r\n"));
            Assert.Contains("OptionSettings", error.Message);
        }
    }
}
