using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PalWorldSettingsDesktop.Tests
{
    // The embedded template and field names, read by the form's own methods.
    internal static class Template
    {
        public static string Resource(string name)
        {
            return (string)Call("ReadResource", name);
        }

        public static List<SettingRow> Merge(string currentRaw)
        {
            var metadata = (Dictionary<string, FieldMeta>)Call("ReadMetadataJson", Resource("field-meta.json"));
            return SettingsCore.Merge(Resource("DefaultPalWorldSettings.ini"), currentRaw, metadata);
        }

        public static SettingRow Row(string key)
        {
            return Merge(string.Empty).Single(row => row.Key == key);
        }

        private static object Call(string method, string argument)
        {
            return typeof(EditorForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { argument });
        }
    }

    // Points the user's application-data folder (XDG_CONFIG_HOME under Mono) at a fresh folder for this run.
    internal static class ConfigHome
    {
        public static readonly string Root = Create();

        private static string Create()
        {
            var root = Path.Combine(Path.GetTempPath(), "palworldsettings-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            return root;
        }
    }
}
