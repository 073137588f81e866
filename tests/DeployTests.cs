using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MIDIController.Tests
{
    public class DeployTests
    {
        private static readonly string Bundled = Path.Combine(AppSession.BaseDirectory, "vst3_midi_controller.js");
        private static readonly string Log = Path.Combine(AppSession.BaseDirectory, "deploy_script.log");

        [Fact]
        public void StartDeploysTheMidiRemoteScriptToEveryDocumentsFolder()
        {
            List<string> targets = ClearTargets();
            AppTests.DeleteIfPresent(Log);

            using var app = new AppSession();

            string logText = File.ReadAllText(Log);
            foreach (string target in targets)
            {
                Assert.Equal(File.ReadAllText(Bundled), File.ReadAllText(target));
                Assert.Contains("Successfully deployed to: " + target + "\n", logText);
            }
        }

        [Fact]
        public void StartDeploysToEveryTargetWhenTheLogCannotBeWritten()
        {
            List<string> targets = ClearTargets();
            AppTests.DeleteIfPresent(Log);
            // A folder in the log's place makes every log write fail, as an unwritable
            // application folder does for a user who is not root.
            Directory.CreateDirectory(Log);
            try
            {
                using (new AppSession())
                {
                }
                foreach (string target in targets)
                {
                    Assert.Equal(File.ReadAllText(Bundled), File.ReadAllText(target));
                }
            }
            finally
            {
                Directory.Delete(Log);
            }
        }

        private static List<string> ClearTargets()
        {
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
            return targets;
        }
    }
}
