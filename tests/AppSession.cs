using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIDIController.Tests
{
    /// <summary>
    /// Runs the program's own entry point on a UI thread of its own, with standard input and
    /// output replaced by the page's side of the WebView2 stand-in's message channel.
    /// </summary>
    internal sealed class AppSession : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private readonly PageInput _input = new PageInput();
        private readonly HostOutput _output = new HostOutput();
        private readonly TextReader _originalIn = Console.In;
        private readonly TextWriter _originalOut = Console.Out;
        private readonly Thread _uiThread;

        public AppSession()
        {
            Console.SetIn(_input);
            Console.SetOut(_output);
            _uiThread = new Thread(() => typeof(MainForm).Assembly.EntryPoint!.Invoke(null, null));
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
            NavigateLine = WaitForLine("navigate ");
            StartupScript = WaitForLine("script ");
            Form = Application.OpenForms.OfType<MainForm>().Single();
        }

        public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public MainForm Form { get; }
        public string NavigateLine { get; }
        public string StartupScript { get; }
        public string[] Lines => _output.Lines;

        /// <summary>
        /// Sends one message from the page.
        /// </summary>
        public void Send(string json) => _input.Lines.Add(json);

        public string WaitForLine(string prefix, string contains = "")
        {
            string? line = null;
            Assert.True(WaitUntil(() => (line = _output.Lines.FirstOrDefault(l => l.StartsWith(prefix) && l.Contains(contains))) != null),
                $"no line \"{prefix}…{contains}…\" in:\n{string.Join("\n", _output.Lines)}");
            return line!;
        }

        public T OnUiThread<T>(Func<T> function) => (T)Form.Invoke(function);

        /// <summary>
        /// Calls one of MainForm's own private methods on the UI thread.
        /// </summary>
        public object? CallPrivate(string name, params object[] arguments)
        {
            MethodInfo method = typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
            return OnUiThread(() => method.Invoke(Form, arguments));
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // No virtual MIDI port can be made here, so MainForm shows its notice box, and Mono keeps
            // the window open while that box is: it is closed first, and the close is sent once its
            // modal loop has ended, since that loop would take the window's quit message.
            Form? notice = null;
            WaitUntil(() => (notice = OnUiThread(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible))) != null);
            if (notice != null)
            {
                OnUiThread(() => { notice.Close(); return true; });
                WaitUntil(() => OnUiThread(() => !notice.Modal));
            }
            Send("{\"type\":\"window-control\",\"action\":\"close\"}");
            bool ended = _uiThread.Join(Timeout);
            _input.Lines.CompleteAdding();
            Console.SetIn(_originalIn);
            Console.SetOut(_originalOut);
            Assert.True(ended, "the window did not close");
        }

        private sealed class PageInput : TextReader
        {
            public BlockingCollection<string> Lines { get; } = new BlockingCollection<string>();

            public override string? ReadLine() => Lines.TryTake(out string? line, System.Threading.Timeout.Infinite) ? line : null;
        }

        private sealed class HostOutput : TextWriter
        {
            private readonly StringBuilder _line = new StringBuilder();
            private readonly List<string> _lines = new List<string>();

            public override Encoding Encoding => Encoding.UTF8;

            public string[] Lines
            {
                get { lock (_lines) return _lines.ToArray(); }
            }

            public override void Write(char value)
            {
                lock (_lines)
                {
                    if (value == '\n')
                    {
                        _lines.Add(_line.ToString().TrimEnd('\r'));
                        _line.Clear();
                    }
                    else
                    {
                        _line.Append(value);
                    }
                }
            }
        }
    }
}
