using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MIDIController.Tests
{
    public class MidiTests
    {
        [Fact]
        public void MidiFromThePageIsLoggedAndAMessageWithAByteOver255IsDropped()
        {
            string log = Path.Combine(AppSession.BaseDirectory, "midi_sent.log");
            AppTests.DeleteIfPresent(log);
            using var app = new AppSession();

            app.Send("{\"type\":\"midi-out\",\"data\":[144,60,100]}");
            app.Send("{\"type\":\"midi-out\",\"data\":[144,256,100]}");
            app.Send("{\"type\":\"midi-out\",\"data\":[128,60,0]}");
            Assert.True(AppSession.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Out: 80-3C-00")));
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("Out: 90-3C-64", lines[0]);
        }

        [Fact]
        public void MidiFromTheDawIsHeldUntilThePageIsReadyThenBatched()
        {
            string log = Path.Combine(AppSession.BaseDirectory, "midi_received.log");
            AppTests.DeleteIfPresent(log);
            using var app = new AppSession();
            var receive = (Action<byte[]>)Delegate.CreateDelegate(typeof(Action<byte[]>), app.Form, "OnMidiReceivedFromDAW");

            // The driver calls back on a thread of its own.
            receive(new byte[] { 144, 60, 100 });
            receive(new byte[] { 128, 60, 0 });
            Thread.Sleep(100);
            Assert.DoesNotContain(app.Lines, l => l.StartsWith("post "));
            app.Send("{\"type\":\"ready\"}");
            app.WaitForLine("post ");
            receive(new byte[] { 144, 62, 1 });
            app.WaitForLine("post ", "[[144,62,1]]");

            string[] posts = app.Lines.Where(l => l.StartsWith("post ")).ToArray();
            Assert.Equal(new[]
            {
                "post {\"type\":\"midi-batch\",\"messages\":[[144,60,100],[128,60,0]]}",
                "post {\"type\":\"midi-batch\",\"messages\":[[144,62,1]]}",
            }, posts);
            Assert.Equal(new[] { "In: 90-3C-64", "In: 80-3C-00", "In: 90-3E-01" },
                File.ReadAllLines(log).Select(l => l.Substring(l.IndexOf("In: "))));
        }
    }
}
