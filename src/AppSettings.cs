using System;
using System.IO;
using System.Text;

namespace PalWorldSettingsDesktop
{
    internal sealed class AppSettings
    {
        // 程序自己的设置目录；渠道缓存也放在这里。
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PalWorldSettings"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "config-path.txt"); }
        }

        public string ConfigPath { get; set; }
        public bool IsFirstRun { get; set; }

        public static AppSettings Load()
        {
            var remembered = File.Exists(FilePath) ? File.ReadAllText(FilePath, Encoding.UTF8).Trim() : string.Empty;
            return remembered.Length == 0
                ? new AppSettings { ConfigPath = DefaultConfigPath.Value, IsFirstRun = true }
                : new AppSettings { ConfigPath = remembered, IsFirstRun = false };
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, settings.ConfigPath, new UTF8Encoding(false));
        }
    }

    internal static class DefaultConfigPath
    {
        public static string Value
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini"); }
        }
    }
}
