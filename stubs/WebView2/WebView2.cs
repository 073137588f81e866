// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 control), which needs the
// WebView2 runtime that only Windows has. It renders nothing and holds only the members MainForm
// calls. The page's side of the message channel is this process's standard input and output:
//   navigate <uri> <status>   each Navigate or Reload, after loading the uri over HTTP
//   script <text>             then each script added for document creation, in order
//   post <json>               PostWebMessageAsJson
//   execute <script>          ExecuteScriptAsync
// From the first Navigate on, each line of standard input is one JSON message from the page,
// raised as WebMessageReceived on the UI thread, in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored and the task is already complete on return, unlike
        /// WebView2, which starts a browser process with that environment before its task
        /// completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
        {
            // Both folder arguments are ignored in this stub, whereas WebView2 uses them to find
            // the browser runtime and to keep user data.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        DiskCache = 1,
        CacheStorage = 2,
    }

    public enum CoreWebView2PermissionKind
    {
        MidiSystemExclusiveMessages,
    }

    public enum CoreWebView2PermissionState
    {
        Allow,
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// Nothing is cleared here, whereas WebView2 removes the browsing data of the kinds given.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control _owner;
        private readonly List<KeyValuePair<string, string>> _documentScripts = new List<KeyValuePair<string, string>>();
        private int _nextScriptId;
        private string _uri = "";
        private Thread? _pageReader;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
        }

        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        // Declared for MainForm's handlers; nothing here asks for a permission or a new window.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = (++_nextScriptId).ToString();
            _documentScripts.Add(new KeyValuePair<string, string>(id, javaScript));
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            _documentScripts.RemoveAll(s => s.Key == id);
        }

        /// <summary>
        /// WebView2's Navigate returns at once and loads the page in the background, but this call
        /// blocks the caller while it waits for the HTTP response, up to the ten-second timeout in
        /// Load.
        /// </summary>
        public void Navigate(string uri)
        {
            _uri = uri;
            Console.Out.WriteLine($"navigate {uri} {Load(uri)}");
            foreach (var script in _documentScripts)
            {
                Console.Out.WriteLine("script " + OneLine(script.Value));
            }
            if (_pageReader == null)
            {
                _pageReader = new Thread(ReadPageMessages) { IsBackground = true, Name = "WebView2 stand-in page" };
                _pageReader.Start(Console.In);
            }
        }

        public void Reload()
        {
            Navigate(_uri);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine("post " + OneLine(webMessageAsJson));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.Out.WriteLine("execute " + OneLine(javaScript));
            // Nothing runs the script; its value is undefined, which WebView2 reports as "null".
            return Task.FromResult("null");
        }

        private static string Load(string uri)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 10000;
                using var response = (HttpWebResponse)request.GetResponse();
                return ((int)response.StatusCode).ToString();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    return ((int)response.StatusCode).ToString();
                }
            }
            catch (Exception ex)
            {
                return "failed: " + OneLine(ex.Message);
            }
        }

        private void ReadPageMessages(object? input)
        {
            var reader = (TextReader)input!;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var args = new CoreWebView2WebMessageReceivedEventArgs(line);
                try
                {
                    _owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args)));
                }
                catch (Exception)
                {
                    // The window is gone.
                    return;
                }
            }
        }

        private static string OneLine(string text)
        {
            return text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
