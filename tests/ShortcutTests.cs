/*
 * Checks which saved shortcut the app resolves for a key combination. It deletes the settings
 * file, sends settings JSON to a running session and waits until the file holds exactly that text.
 * It then calls the private FindMatchedShortcut through reflection and reads the matched button
 * id.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MIDIController.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void SavedShortcutsMatchKeysByTheHostsRules()
        {
            string settingsFile = AppTests.SettingsFile;
            AppTests.DeleteIfPresent(settingsFile);
            using var app = new AppSession();

            // Returns the ButtonId of the object FindMatchedShortcut returns, or null when nothing
            // matches.
            string? Match(Keys keyData) =>
                app.CallPrivate("FindMatchedShortcut", new KeyEventArgs(keyData)) is object shortcut
                    ? (string)shortcut.GetType().GetProperty("ButtonId")!.GetValue(shortcut)
                    : null;
            void Save(string settings)
            {
                app.Send(settings);
                // Matching waits until the app has written exactly these settings.
                Assert.True(AppSession.WaitUntil(() => File.Exists(settingsFile) && File.ReadAllText(settingsFile) == settings));
                app.OnUiThread(() => true);
            }

            // No saved settings: the start hands "null" on, which leaves none active.
            Assert.Null(Match(Keys.F5));

            Save("{\"shortcuts\":{" +
                "\"pad1\":{\"key\":\"F5\",\"ctrl\":false,\"shift\":false,\"alt\":false}," +
                "\"pad2\":{\"key\":\"1\",\"ctrl\":false,\"shift\":false,\"alt\":false}," +
                "\"pad3\":{\"key\":\"Space\",\"ctrl\":false,\"shift\":false,\"alt\":false}," +
                "\"pad4\":{\"key\":\"A\",\"ctrl\":true,\"shift\":false,\"alt\":false}," +
                "\"pad5\":{\"key\":\"b\",\"ctrl\":false,\"shift\":false,\"alt\":false}," +
                "\"pad6\":{\"key\":\"B\",\"ctrl\":false,\"shift\":false,\"alt\":false}," +
                "\"pad8\":{\"key\":\"F6\"}}}");
            Assert.Equal("pad1", Match(Keys.F5));
            Assert.Equal("pad2", Match(Keys.D1));
            // The number-pad 1 matches the "1" entry, just as D1 does.
            Assert.Equal("pad2", Match(Keys.NumPad1));
            Assert.Equal("pad3", Match(Keys.Space));
            Assert.Equal("pad4", Match(Keys.A | Keys.Control));
            Assert.Null(Match(Keys.A));
            // A modifier that the shortcut does not ask for prevents the match.
            Assert.Null(Match(Keys.F5 | Keys.Shift));
            // Of the lowercase and uppercase "b" entries, unmodified B resolves to pad5.
            Assert.Equal("pad5", Match(Keys.B));
            // pad8 has no modifier fields, yet unmodified F6 still matches it.
            Assert.Equal("pad8", Match(Keys.F6));

            // Settings with no shortcuts clear the earlier matches.
            Save("{\"volume\":3}");
            Assert.Null(Match(Keys.F5));
        }
    }
}
