using Belvero.Source;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Belvero.Tests
{
    [Collection("Data")]
    public class StorageTests : IDisposable
    {
        public void Dispose()
        {
            DataFolder.Remove(Settings.FullFilename);
            DataFolder.Remove(Settings.LangFullFilename);
            DataFolder.Remove(UserSetting.FullFilename);
            DataFolder.Remove(KeyboardParams.FullFilename);
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            var saved = new Settings { ExchangeFolder = "/tmp/exchange", EnableQueueService = false, KeyboardEnabled = true };
            saved.SaveSettings();

            var loaded = new Settings();
            loaded.LoadSettings();

            Assert.Equal("/tmp/exchange" + Path.DirectorySeparatorChar, loaded.ExchangeFolder);
            Assert.False(loaded.EnableQueueService);
            Assert.True(loaded.KeyboardEnabled);
        }

        [Fact]
        public void KeyMissingFromSettingsFileKeepsItsDefault()
        {
            File.WriteAllText(Settings.FullFilename, "{ \"ShowPaymentWindow\": false }");

            var loaded = new Settings();
            loaded.LoadSettings();

            Assert.False(loaded.ShowPaymentWindow);
            Assert.True(loaded.ConfirmClosing);
            Assert.Equal(new Settings().ExchangeFolder, loaded.ExchangeFolder);
        }

        [Fact]
        public void LanguageIsSavedAndLoadedAndUnknownCodeIsRefused()
        {
            Settings.SaveLanguage(new Settings.Language { Code = "fr" });
            Assert.Equal("Français", Settings.LoadLanguage().Name);
            Assert.Equal("fr", App.Language);

            Settings.SaveLanguage(new Settings.Language { Code = "de", Name = "Deutsch" });
            Assert.Equal("fr", Settings.LoadLanguage().Code);

            File.WriteAllText(Settings.LangFullFilename, "{ \"Code\": \"de\", \"Name\": \"Deutsch\" }");
            Assert.False(Settings.LoadLanguage().IsValid);
            Assert.Equal("en", App.Language);
        }

        [Fact]
        public void CredentialsAreStoredEncryptedPerUserAndOtherEntriesKept()
        {
            var other = new JObject { { "OsUsername", "other" }, { "Username", Utils.EncryptSettings("clerk") }, { "Password", Utils.EncryptSettings("x") } };
            File.WriteAllText(UserSetting.FullFilename, new JArray(other).ToString());

            new UserSetting { Username = "operator", Password = "secret-pw", DeviceSerial = "SN1", IpAddress = "10.0.0.2" }.SaveSettings();

            string raw = File.ReadAllText(UserSetting.FullFilename);
            Assert.DoesNotContain("secret-pw", raw);
            Assert.DoesNotContain("operator", raw);
            var entries = JArray.Parse(raw);
            Assert.Equal(2, entries.Count);
            Assert.Equal("clerk", Utils.DecryptSettings(entries.First(x => (string)x["OsUsername"] == "other")["Username"].ToString()));

            var loaded = new UserSetting();
            loaded.LoadSettings();
            Assert.Equal("operator", loaded.Username);
            Assert.Equal("secret-pw", loaded.Password);
            Assert.Equal("SN1", loaded.DeviceSerial);

            // A file that cannot be read whole is not replaced.
            string unreadable = new JArray(other, 5).ToString();
            File.WriteAllText(UserSetting.FullFilename, unreadable);
            new UserSetting { Username = "operator", Password = "secret-pw" }.SaveSettings();
            Assert.Equal(unreadable, File.ReadAllText(UserSetting.FullFilename));
        }

        [Fact]
        public void KeyboardLayoutIsStoredPerUserAndLoadedBack()
        {
            File.WriteAllText(KeyboardParams.FullFilename, "[ { \"OsUsername\": \"other\", \"X\": 5.0 } ]");

            new KeyboardParams { X = 761, Y = 256, Width = 400, FontSizeNum = 25 }.SaveSettings();

            var loaded = new KeyboardParams();
            loaded.LoadSettings();
            Assert.Equal(761, loaded.X);
            Assert.Equal(400, loaded.Width);
            Assert.Equal(25, loaded.FontSizeNum);
            Assert.Equal(2, JArray.Parse(File.ReadAllText(KeyboardParams.FullFilename)).Count);
        }

        [Fact]
        public void LogEntryReachesTheUsersFileOfTheDay()
        {
            string message = "test entry " + Guid.NewGuid();
            LogService.WriteLog(LogService.Levels.Info, message);

            string path = LogService.FullDirectoryLog + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            Assert.StartsWith(LogService.MainDirectoryLog, path);
            for (int i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path).Contains("[Info] " + message)); i++)
                Thread.Sleep(100);
            Assert.Contains("[Info] " + message, File.ReadAllText(path));

            // Entries logged from several threads at once are each written once.
            Enumerable.Range(0, 4).AsParallel().WithDegreeOfParallelism(4).ForAll(thread =>
            {
                for (int n = 0; n < 250; n++, Thread.Sleep(1))
                    LogService.WriteLog(LogService.Levels.Info, message + " " + thread + "." + n + ";");
            });
            Func<string[]> written = () => File.ReadAllLines(path).Where(x => x.Contains(message + " ")).Select(x => x.Substring(x.IndexOf(message))).ToArray();
            for (int i = 0; i < 100 && written().Length < 1000; i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
            Assert.Equal(1000, written().Distinct().Count());
            Assert.Equal(1000, written().Length);
        }

        [Fact]
        public void AmountsAreFormattedAndEncryptedBothWays()
        {
            Assert.Equal("0,05", Utils.FormatAmout(5));
            Assert.Equal("12,50", Utils.FormatAmout(1250));

            string encrypted = Utils.EncryptAmount("000001250");
            Assert.NotEqual("000001250", encrypted);
            Assert.Equal("000001250", Utils.DecryptAmount(encrypted));
            Assert.Equal(string.Empty, Utils.DecryptAmount("not encrypted"));
        }
    }
}
