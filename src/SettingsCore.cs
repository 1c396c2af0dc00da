/*
 * Reconciles a game world settings file against a default template and writes edited values back
 * into a template. Parse finds the parenthesised OptionSettings block, splits it on top-level
 * commas, then splits each token at its first top-level equals sign. Merge produces one row per
 * template key, in template order, followed by rows for keys that only the current file has.
 * Generate joins rows back into key=value text and splices it between the same parentheses of a
 * template, leaving the text around them untouched. All three scanners ignore separators and
 * parentheses inside double-quoted strings, and only a top-level comma or equals sign counts as a
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PalWorldSettingsDesktop
{
    internal static class SettingsCore
    {
        public static List<SettingRow> Merge(
            string defaultRaw,
            string currentRaw,
            Dictionary<string, FieldMeta> metadata
        )
        {
            var defaultData = Parse(defaultRaw);
            // A blank current file counts as absent, so every row keeps its default and none is
            // flagged missing or extra. Parse throws InvalidOperationException when either
            // non-blank text has no closed OptionSettings=( block.
            var currentData = string.IsNullOrWhiteSpace(currentRaw)
                ? null
                : Parse(currentRaw);
            // Keys repeated in the current file collapse case-insensitively to the last
            // occurrence; for example "A=1,a=2" gives A mapped to 2.
            var currentValues = currentData == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : currentData.Fields
                    .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last().Value,
                        StringComparer.OrdinalIgnoreCase
                    );
            // Lets the second loop skip current-file keys that the template already covers,
            // matching "Difficulty" and "difficulty" as the same key.
            var defaultKeys = new HashSet<string>(
                defaultData.Fields.Select(pair => pair.Key),
                StringComparer.OrdinalIgnoreCase
            );
            var rows = new List<SettingRow>();

            // Template keys are not deduplicated, so a key listed twice in the template yields two
            // rows.
            foreach (var field in defaultData.Fields)
            {
                var present = currentValues.ContainsKey(field.Key);
                // This lookup uses the metadata dictionary's own comparer, which is set by the
                // caller, not by the case-insensitive comparers used for values.
                var meta = metadata.ContainsKey(field.Key) ? metadata[field.Key] : null;
                var row = new SettingRow
                {
                    Key = field.Key,
                    Label = meta == null ? field.Key : meta.Label,
                    Value = present ? currentValues[field.Key] : field.Value,
                    DefaultValue = field.Value,
                    Help = meta == null ? string.Empty : meta.Help,
                    WasMissing = currentData != null && !present,
                    IsExtra = false,
                };
                // NormalizeValue receives the row itself, so it runs after the row is fully built;
                // GetStatus runs after both normalisations so the status compares normalised
                // values.
                row.Value = InputRules.NormalizeValue(row, row.Value);
                row.DefaultValue = InputRules.NormalizeValue(row, row.DefaultValue);
                row.Status = row.GetStatus();
                rows.Add(row);
            }

            if (currentData != null)
            {
                // This walks the raw fields rather than currentValues, so an extra key repeated in
                // the file yields one row per occurrence. Extra rows take a fixed status, get an
                // empty default and have only their value normalised.
                foreach (var pair in currentData.Fields)
                {
                    if (defaultKeys.Contains(pair.Key))
                    {
                        continue;
                    }
                    var meta = metadata.ContainsKey(pair.Key) ? metadata[pair.Key] : null;
                    var row = new SettingRow
                    {
                        Status = "额外",
                        Key = pair.Key,
                        Label = meta == null ? pair.Key : meta.Label,
                        Value = pair.Value,
                        DefaultValue = string.Empty,
                        Help = meta == null ? "当前文件中存在，但默认模板中没有。" : meta.Help,
                        WasMissing = false,
                        IsExtra = true,
                    };
                    row.Value = InputRules.NormalizeValue(row, row.Value);
                    rows.Add(row);
                }
            }

            return rows;
        }

        public static string Generate(string templateRaw, IEnumerable<SettingRow> rows)
        {
            // Keys and values are written as they stand, in row order, with no quoting or escaping
            // added.
            var content = string.Join(",", rows.Select(row => row.Key + "=" + row.Value));
            var range = FindOptionRange(templateRaw);
            // Without a block in the template, a minimal file is built from a section header and a
            // single OptionSettings line with CRLF endings.
            if (range == null)
            {
                return "[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(" + content + ")\r\n";
            }
            // ContentStart is just past "(" and ContentEnd is the index of the matching ")", so
            // both parentheses and everything outside them are kept.
            return templateRaw.Substring(0, range.ContentStart)
                + content
                + templateRaw.Substring(range.ContentEnd);
        }

        private static ParsedSettings Parse(string raw)
        {
            var range = FindOptionRange(raw);
            if (range == null)
            {
                throw new InvalidOperationException("配置里没有找到 OptionSettings=(...)。");
            }
            var content = raw.Substring(range.ContentStart, range.ContentEnd - range.ContentStart);
            // Tokens whose key trims to nothing, such as "=5", are dropped; empty tokens from ",,"
            // never reach here.
            var fields = SplitTopLevel(content, ',')
                .Select(SplitPair)
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .ToList();
            return new ParsedSettings { Range = range, Fields = fields };
        }

        private static OptionRange FindOptionRange(string raw)
        {
            var marker = "OptionSettings=";
            // Ordinal and case-sensitive; only the first occurrence of the marker is used.
            var markerIndex = raw.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }
            // The "(" need not follow the marker directly; the first one anywhere after it is
            // taken.
            var open = raw.IndexOf('(', markerIndex + marker.Length);
            if (open < 0)
            {
                return null;
            }
            // Depth starts at 1 because the opening parenthesis is already consumed. For
            // "(A=(1,2),B="x)")" the inner pair goes to 2 and back to 1, the quoted ")" is
            // skipped, and the last ")" reaches 0.
            int depth = 1;
            bool inString = false;
            bool escaped = false;
            for (int i = open + 1; i < raw.Length; i++)
            {
                var ch = raw[i];
                if (inString)
                {
                    // Inside a string a backslash skips the next character, so \" does not end the
                    // string; outside strings a backslash has no effect.
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return new OptionRange { ContentStart = open + 1, ContentEnd = i };
                    }
                }
            }
            // An unclosed group or string returns null, which Parse turns into an exception and
            // Generate into a fresh file.
            return null;
        }

        /// <summary>
        /// Splits only where depth is zero and outside quotes, trimming each part and skipping
        /// empty ones; "A=1, ,B=(2,3)" yields "A=1" and "B=(2,3)".
        /// </summary>
        private static IEnumerable<string> SplitTopLevel(string content, char delimiter)
        {
            int start = 0;
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < content.Length; i++)
            {
                char ch = content[i];
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                }
                else if (ch == delimiter && depth == 0)
                {
                    var part = content.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                    {
                        yield return part;
                    }
                    start = i + 1;
                }
            }
            // The segment after the last delimiter, or the whole content when there was none.
            var last = content.Substring(start).Trim();
            if (last.Length > 0)
            {
                yield return last;
            }
        }

        /// <summary>
        /// Splits at the first top-level "=", so "K=V=W" gives K and "V=W", and Name="a=b" keeps
        /// the quotes in the value.
        /// </summary>
        private static KeyValuePair<string, string> SplitPair(string token)
        {
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < token.Length; i++)
            {
                char ch = token[i];
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                }
                else if (ch == '=' && depth == 0)
                {
                    return new KeyValuePair<string, string>(
                        token.Substring(0, i).Trim(),
                        token.Substring(i + 1).Trim()
                    );
                }
            }
            // A token with no top-level "=" becomes a key with an empty value.
            return new KeyValuePair<string, string>(token.Trim(), string.Empty);
        }
    }
}
