using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PalWorldSettingsDesktop.Tests
{
    public class FileTests
    {
        [Fact]
        public void SavingKeepsAUtf16FilesEncodingAndEveryOtherLine()
        {
            var path = Path.Combine(ConfigHome.Root, "utf16", "PalWorldSettings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var before = "; kept comment\r\n[/Script/Pal.PalGameWorldSettings]\r\nOptionSettings=(ExpRate=1.000000,ServerName=\"帕鲁\")\r\n[Other]\r\nKeep=1\r\n";
            File.WriteAllText(path, before, new UnicodeEncoding(false, true));

            var document = TextFile.Read(path);
            Assert.Equal(before, document.Text);
            var rows = Template.Merge(document.Text);
            rows.Single(row => row.Key == "ExpRate").Value = "3.000000";
            TextFile.Write(path, SettingsCore.Generate(document.Text, rows), document.Encoding);

            var bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2).ToArray());
            var after = TextFile.Read(path).Text.Split('\n');
            var lines = before.Split('\n');
            Assert.Equal(lines.Length, after.Length);
            for (var i = 0; i < lines.Length; i++)
            {
                if (i != 2) Assert.Equal(lines[i], after[i]);
            }
            Assert.Contains("ExpRate=3.000000,", after[2]);
            Assert.Contains("ServerName=\"帕鲁\"", after[2]);
            Assert.EndsWith(")\r", after[2]);
        }

        [Fact]
        public void UnmarkedUtf8StaysWithoutAMark()
        {
            var path = Path.Combine(ConfigHome.Root, "utf8.ini");
            File.WriteAllBytes(path, Encoding.UTF8.GetBytes("OptionSettings=(ServerName=\"帕鲁\")"));
            var document = TextFile.Read(path);
            TextFile.Write(path, document.Text, document.Encoding);
            Assert.Equal(Encoding.UTF8.GetBytes("OptionSettings=(ServerName=\"帕鲁\")"), File.ReadAllBytes(path));
        }

        [Fact]
        public void AppSettingsRemembersThePathAfterTheFirstRun()
        {
            var first = AppSettings.Load();
            Assert.True(first.IsFirstRun);
            Assert.Equal(DefaultConfigPath.Value, first.ConfigPath);
            Assert.EndsWith(Path.Combine("Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini"), first.ConfigPath);

            var chosen = Path.Combine(ConfigHome.Root, "server", "PalWorldSettings.ini");
            AppSettings.Save(new AppSettings { ConfigPath = chosen });
            var later = AppSettings.Load();
            Assert.False(later.IsFirstRun);
            Assert.Equal(chosen, later.ConfigPath);
        }
    }
}
