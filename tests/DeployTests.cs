using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MIDIController.Tests
{
    public class DeployTests
    {
        [Fact]
        public void StartDeploysTheMidiRemoteScriptToEveryDocumentsFolder()
        {
            string bundled = Path.Combine(AppSession.BaseDirectory, "vst3_midi_controller.js");
            string log = Path.Combine(AppSession.BaseDirectory, "deploy_script.log");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var targets = new List<string>();
            foreach (string documents in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(profile, "OneDrive", "文档"),
                Path.Combine(profile, "OneDrive", "Documents"),
                Path.Combine(profile, "Documents"),
                Path.Combine(profile, "文档"),
            })
            {
                foreach (string host in new[] { Path.Combine("Steinberg", "Cubase"), Path.Combine("Steinberg", "Nuendo"), "Steinberg" })
                {
                    string target = Path.Combine(documents, host, "MIDI Remote", "Driver Scripts", "Local", "vst3", "midi_controller", "vst3_midi_controller.js");
                    AppTests.DeleteIfPresent(target);
                    targets.Add(target);
                }
            }
            AppTests.DeleteIfPresent(log);

            using var app = new AppSession();

            string logText = File.ReadAllText(log);
            foreach (string target in targets)
            {
                Assert.Equal(File.ReadAllText(bundled), File.ReadAllText(target));
                Assert.Contains("Successfully deployed to: " + target + "\n", logText);
            }
        }
    }
}
