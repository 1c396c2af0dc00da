using System.Collections.Generic;

namespace PalWorldSettingsDesktop
{
    internal sealed class FieldMeta
    {
        public string Label { get; set; }
        public string Help { get; set; }
    }

    internal sealed class ParsedSettings
    {
        public OptionRange Range { get; set; }
        public List<KeyValuePair<string, string>> Fields { get; set; }
    }

    internal sealed class OptionRange
    {
        public int ContentStart { get; set; }
        public int ContentEnd { get; set; }
    }
}
