using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PalWorldSettingsDesktop
{
    internal static class InputRules
    {
        private static readonly string[] Booleans = { "True", "False" };

        private static readonly Dictionary<string, string[]> WordOptions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Difficulty", new[] { "None", "Casual", "Normal", "Hard" } },
            { "RandomizerType", new[] { "None", "Region", "All" } },
            { "DeathPenalty", new[] { "None", "Item", "ItemAndEquipment", "All" } },
            { "LogFormatType", new[] { "Text", "Json" } },
        };

        public static IEnumerable<string> GetOptions(SettingRow row)
        {
            if (row.IsExtra)
            {
                return new string[0];
            }
            string[] words;
            if (WordOptions.TryGetValue(row.Key, out words))
            {
                return words;
            }
            return IsBoolean(row.DefaultValue) ? Booleans : new string[0];
        }

        public static string NormalizeValue(SettingRow row, string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (row.IsExtra)
            {
                return text;
            }
            var option = GetOptions(row).FirstOrDefault(word => string.Equals(word, text, StringComparison.OrdinalIgnoreCase));
            if (option != null)
            {
                return option;
            }
            var template = (row.DefaultValue ?? string.Empty).Trim();
            long whole;
            double number;
            if (IsWholeNumber(template) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
            {
                return whole.ToString(CultureInfo.InvariantCulture);
            }
            if (IsDecimalNumber(template) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                var decimals = template.Length - template.IndexOf('.') - 1;
                return number.ToString("F" + decimals, CultureInfo.InvariantCulture);
            }
            if (IsQuoted(template) && !text.StartsWith("\"", StringComparison.Ordinal))
            {
                return "\"" + text + "\"";
            }
            return text;
        }

        public static string Validate(SettingRow row)
        {
            if (row.IsExtra)
            {
                return string.Empty;
            }
            var value = NormalizeValue(row, row.Value);
            var template = (row.DefaultValue ?? string.Empty).Trim();
            var options = GetOptions(row).ToList();
            if (options.Count > 0 && !options.Contains(value))
            {
                return string.Format("“{0}”只能是：{1}。", row.Label, string.Join(" / ", options));
            }
            long whole;
            if (IsWholeNumber(template) && !long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
            {
                return string.Format("“{0}”需要填写整数。", row.Label);
            }
            double number;
            if (IsDecimalNumber(template) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return string.Format("“{0}”需要填写数字。", row.Label);
            }
            if (IsQuoted(template) && !IsQuoted(value))
            {
                return string.Format("“{0}”需要是一段带英文双引号的文字，文字中间不能再有双引号。", row.Label);
            }
            return string.Empty;
        }

        private static bool IsBoolean(string text)
        {
            return Booleans.Contains(text, StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsWholeNumber(string text)
        {
            long whole;
            return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole);
        }

        private static bool IsDecimalNumber(string text)
        {
            double number;
            return text.Contains(".") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static bool IsQuoted(string text)
        {
            return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"'
                && text.IndexOf('"', 1) == text.Length - 1;
        }
    }
}
