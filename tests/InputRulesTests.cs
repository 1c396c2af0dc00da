using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PalWorldSettingsDesktop.Tests
{
    public class InputRulesTests
    {
        private static string Validate(SettingRow row, string value)
        {
            return InputRules.Validate(row.CloneWithValue(value));
        }

        [Fact]
        public void BooleansOfferTrueAndFalseInTheGamesCase()
        {
            var row = Template.Row("bIsPvP");
            Assert.Equal(new[] { "True", "False" }, InputRules.GetOptions(row));
            Assert.Equal("True", InputRules.NormalizeValue(row, " true "));
            Assert.Equal(string.Empty, Validate(row, "false"));
            Assert.Contains(row.Label, Validate(row, "maybe"));
            Assert.NotEmpty(Validate(row, ""));
        }

        [Fact]
        public void NumbersTakeTheFormOfTheirDefault()
        {
            var rate = Template.Row("ExpRate");
            Assert.Empty(InputRules.GetOptions(rate));
            Assert.Equal("1.000000", InputRules.NormalizeValue(rate, "1"));
            Assert.Equal("默认", rate.CloneWithValue(InputRules.NormalizeValue(rate, "1")).GetStatus());
            Assert.Equal("0.500000", InputRules.NormalizeValue(rate, ".5"));
            Assert.Contains(rate.Label, Validate(rate, "abc"));
            Assert.NotEmpty(Validate(rate, ""));

            var count = Template.Row("DropItemMaxNum");
            Assert.Equal("2500", InputRules.NormalizeValue(count, " 2500 "));
            Assert.Equal(string.Empty, Validate(count, "2500"));
            Assert.NotEmpty(Validate(count, "12.5"));
        }

        [Fact]
        public void OptionWordsComeFromTheGamesSet()
        {
            var row = Template.Row("DeathPenalty");
            Assert.Equal(new[] { "None", "Item", "ItemAndEquipment", "All" }, InputRules.GetOptions(row));
            Assert.Equal("ItemAndEquipment", InputRules.NormalizeValue(row, "itemandequipment"));
            Assert.Equal(new[] { "Text", "Json" }, InputRules.GetOptions(Template.Row("LogFormatType")));
            Assert.Contains(row.Label, Validate(row, "Everything"));
        }

        [Fact]
        public void StringsAreOneQuotedStringAndExtraRowsAreTakenAsTyped()
        {
            var row = Template.Row("ServerName");
            Assert.Equal("\"My Server\"", InputRules.NormalizeValue(row, " My Server "));
            Assert.Equal(string.Empty, Validate(row, "My Server"));
            Assert.Equal(string.Empty, Validate(row, ""));
            Assert.Contains(row.Label, Validate(row, "\"a\"b\""));

            var extra = Template.Merge("OptionSettings=(CustomKey=abc)").Single(setting => setting.IsExtra);
            Assert.Empty(InputRules.GetOptions(extra));
            Assert.Equal("maybe", InputRules.NormalizeValue(extra, " maybe "));
            Assert.Equal(string.Empty, Validate(extra, ""));
        }

        [Fact]
        public void SearchIgnoresCaseSpacesAndUnderscores()
        {
            var rows = Template.Merge(string.Empty);
            Assert.Equal(new[] { "DayTimeSpeedRate" }, Find(rows, "day time"));
            Assert.Equal(new[] { "DropItemMaxNum_UNKO" }, Find(rows, "maxnum unko"));
            Assert.Contains("ExpRate", Find(rows, "  EXPRATE "));
            Assert.Contains("ExpRate", Find(rows, "经验"));
            Assert.Contains("PublicPort", Find(rows, "8211"));
            Assert.Empty(Find(rows, "no such field"));
        }

        private static string[] Find(IEnumerable<SettingRow> rows, string text)
        {
            var query = SearchHelper.Normalize(text);
            var compactQuery = SearchHelper.Compact(text);
            return rows.Where(row => row.MatchesSearch(query, compactQuery)).Select(row => row.Key).ToArray();
        }
    }
}
