using System;

namespace PalWorldSettingsDesktop
{
    internal sealed class SettingRow
    {
        public string Status { get; set; }
        public string Label { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string Help { get; set; }
        public bool WasMissing { get; set; }
        public bool IsExtra { get; set; }

        public string GetStatus()
        {
            if (IsExtra)
            {
                return "额外";
            }
            if (!string.Equals(Value, DefaultValue, StringComparison.Ordinal))
            {
                return "已修改";
            }
            return WasMissing ? "已补齐" : "默认";
        }

        public SettingRow CloneWithValue(string value)
        {
            var copy = (SettingRow)MemberwiseClone();
            copy.Value = value;
            return copy;
        }

        public bool MatchesSearch(string query, string compactQuery)
        {
            return SearchHelper.Normalize(Key).Contains(query)
                || SearchHelper.Normalize(Label).Contains(query)
                || SearchHelper.Normalize(Help).Contains(query)
                || SearchHelper.Normalize(Value).Contains(query)
                || (compactQuery.Length > 0
                    && (SearchHelper.Compact(Key).Contains(compactQuery)
                        || SearchHelper.Compact(Label).Contains(compactQuery)));
        }
    }
}
