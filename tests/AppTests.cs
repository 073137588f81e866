using System;
using System.IO;
using System.Net;
using Xunit;

namespace MIDIController.Tests
{
    public class AppTests
    {
        internal static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIDIController", "midi_settings.json");

        [Fact]
        public void StartServesThePageAndInjectsTheStartupScript()
        {
            DeleteIfPresent(SettingsFile);
            using var app = new AppSession();

            string[] navigate = app.NavigateLine.Split(' ');
            Assert.StartsWith("http://localhost:", navigate[1]);
            Assert.Equal("200", navigate[2]);
            using (var client = new WebClient())
            {
                Assert.Equal(File.ReadAllText(Path.Combine(AppSession.BaseDirectory, "wwwroot", "index.html")), client.DownloadString(navigate[1]));
                var missing = Assert.Throws<WebException>(() => client.DownloadString(navigate[1] + "missing.js"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }

            Assert.Contains("window.__APP_CURRENT_VERSION__ = \"1.0.1\";", app.StartupScript);
            Assert.Contains("window.__MIDI_SAVED_SETTINGS__ = null;", app.StartupScript);
            Assert.Contains("window.__MIDI_HOST_CONFIG__ = {\"windowsMidiEndpoint\":false,\"autoConnectMidiPortName\":null,\"virtualMidiDriver\":false};", app.StartupScript);
            Assert.Contains("window.__REGISTRATION_STATUS__ = {\"registered\":false,", app.StartupScript);
            Assert.NotEmpty(WindowsMidiLoopbackEndpoint.LastError);
        }

        [Fact]
        public void SettingsFromThePageComeBackOnTheNextStart()
        {
            const string settings = "{\"shortcuts\":{\"pad1\":{\"key\":\"F5\",\"ctrl\":false,\"shift\":false,\"alt\":false}}}";
            DeleteIfPresent(SettingsFile);
            using (var app = new AppSession())
            {
                app.Send(settings);
                Assert.True(AppSession.WaitUntil(() => File.Exists(SettingsFile) && File.ReadAllText(SettingsFile) == settings));
            }

            using var next = new AppSession();
            Assert.Contains($"window.__MIDI_SAVED_SETTINGS__ = {settings};", next.StartupScript);
        }

        [Fact]
        public void ExpandAndCollapseResizeTheWindow()
        {
            using var app = new AppSession();
            int height = app.OnUiThread(() => app.Form.Height);

            app.Send("{\"type\":\"window-control\",\"action\":\"expand\"}");
            Assert.True(AppSession.WaitUntil(() => app.OnUiThread(() => app.Form.Height) == height + 220));
            app.Send("{\"type\":\"window-control\",\"action\":\"collapse\"}");
            Assert.True(AppSession.WaitUntil(() => app.OnUiThread(() => app.Form.Height) == height));
        }

        [Fact]
        public void DebugInputIsLogged()
        {
            string log = Path.Combine(AppSession.BaseDirectory, "debug_input.log");
            DeleteIfPresent(log);
            using var app = new AppSession();

            app.Send("{\"type\":\"debug-input\",\"value\":\"F5\",\"selectionStart\":2}");
            Assert.True(AppSession.WaitUntil(() => File.Exists(log) && File.ReadAllText(log) == "Value: 'F5', selectionStart: 2\n"));
        }

        internal static void DeleteIfPresent(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
