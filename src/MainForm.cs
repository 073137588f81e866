/*
 * Hosts a borderless WinForms window whose whole interface is a WebView2 page served from an
 * embedded local HTTP server, and connects that page to MIDI ports, a settings file, global
 * keyboard shortcuts and a license kept in the registry. On load it copies a script file into
 * several folders under the user's documents, then sets up WebView2, picks a MIDI backend
 * (loopback endpoint first, virtual port second) and injects startup globals before navigating.
 * Page messages are dispatched by their "type", and any message whose type is absent or unhandled
 * is saved as the settings document and reparsed for shortcuts. DAW input waits in a backlog until
 * the page sends "ready", then moves to a batch queue that a 10 ms UI timer posts as one JSON
 * message. Global key events trigger page shortcuts only while no window of this process is in the
 * foreground.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MIDIController
{
    public class MainForm : Form
    {
        /// <summary>
        /// Written inside double quotes in the startup script, so it must contain no quote or
        /// backslash.
        /// </summary>
        public const string CURRENT_VERSION = "1.0.1";
        private WebView2 webView;
        private EmbeddedHttpServer httpServer;
        /// <summary>
        /// Port returned by the server's Start; used only by the final Navigate call.
        /// </summary>
        private int serverPort;

        /// <summary>
        /// The virtual port is attempted only when this loopback endpoint could not be created, so
        /// at most one of the two is set after initialization.
        /// </summary>
        private WindowsMidiLoopbackEndpoint? _windowsMidiLoopback;
        /// <summary>
        /// Page "midi-out" messages are sent only through this port; while it is null the send call
        /// is skipped.
        /// </summary>
        private VirtualMidiPort? _virtualMidi;
        /// <summary>
        /// Shown in the setup notice; when it is empty the notice falls back to a fixed reason.
        /// </summary>
        private string _windowsMidiLoopbackError = "";
        /// <summary>
        /// Backlog for DAW input that arrives before the page is ready. Its lock also guards reads
        /// and writes of _isWebPageReady.
        /// </summary>
        private readonly List<byte[]> _midiQueue = new List<byte[]>();
        /// <summary>
        /// Messages waiting for the next timer tick. Filled from the MIDI receive callback and
        /// drained on the UI thread, so every access locks it.
        /// </summary>
        private readonly List<byte[]> _batchQueue = new List<byte[]>();
        /// <summary>
        /// Only ever set to true, by FlushMidiQueue when the page sends "ready".
        /// </summary>
        private bool _isWebPageReady = false;
        private System.Windows.Forms.Timer _batchTimer = null!;
        /// <summary>
        /// Id of the registered document-created script, kept so a successful registration can
        /// remove it before adding a replacement.
        /// </summary>
        private string _initScriptId = "";

        /// <summary>
        /// One shortcut parsed from the settings' "shortcuts" object. The key is compared
        /// case-insensitively by KeyMatches, and all three modifier flags must equal the pressed
        /// state exactly.
        /// </summary>
        private class ShortcutInfo
        {
            public string ButtonId { get; set; } = "";
            public string Key { get; set; } = "";
            public bool Ctrl { get; set; }
            public bool Shift { get; set; }
            public bool Alt { get; set; }
        }

        private GlobalKeyboardHook? _keyboardHook;
        /// <summary>
        /// Read by the global key handlers and rebuilt whenever settings are saved, so every access
        /// takes its lock.
        /// </summary>
        private readonly List<ShortcutInfo> _activeShortcuts = new List<ShortcutInfo>();

        /// <summary>
        /// Width in pixels of the band along each edge that WndProc reports as a resize zone.
        /// </summary>
        private const int RESIZE_BORDER = 6;
        /// <summary>
        /// WM_NCLBUTTONDOWN with HT_CAPTION makes the system start a window move, as if the caption
        /// were pressed; WM_NCHITTEST is the hit-test query overridden in WndProc.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        private const int WM_NCHITTEST = 0x0084;

        /// <summary>
        /// The server starts before the WebView exists so the port is known when navigation
        /// happens. The batch timer runs from construction, but FlushBatchQueue returns early until
        /// the page reports ready.
        /// </summary>
        public MainForm()
        {
            this.Text = "MIDI 控制器";
            // With no system frame, the page supplies the title bar through window-control
            // messages and WndProc supplies the resize edges.
            this.FormBorderStyle = FormBorderStyle.None;
            this.Width = 900;
            this.Height = 660;
            this.MinimumSize = new Size(900, 450);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(10, 11, 14);
            this.DoubleBuffered = true;

            // Takes the icon associated with the running executable; any failure keeps the default
            // icon.
            try
            {
                string processPath = Application.ExecutablePath;
                if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath))
                {
                    this.Icon = Icon.ExtractAssociatedIcon(processPath);
                }
            }
            catch { }

            // 启动内置 HTTP 服务器以提供安全的上下文
            httpServer = new EmbeddedHttpServer();
            serverPort = httpServer.Start();

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            this.Controls.Add(webView);

            // Deployment runs synchronously on the UI thread before WebView setup starts;
            // InitializeWebView catches its own exceptions, so nothing escapes this async handler
            // from there.
            this.Load += async (s, e) =>
            {
                DeploySteinbergScript();
                await InitializeWebView();
            };

            this.Activated += (s, e) =>
            {
                // Hands keyboard focus back to the WebView each time the window is activated, so
                // key presses reach the page.
                try { webView.Focus(); } catch { }
            };

            // A WinForms timer raises Tick on the UI thread, which is the thread that owns the
            // WebView used by FlushBatchQueue.
            _batchTimer = new System.Windows.Forms.Timer();
            _batchTimer.Interval = 10; // 10ms 极速批量转发
            _batchTimer.Tick += (s, e) => FlushBatchQueue();
            _batchTimer.Start();

            // 安装全局键盘钩子，处理焦点不在程序上时的快捷键响应
            try
            {
                // If installation throws, _keyboardHook keeps whatever was assigned, global
                // shortcuts do not work, and Dispose's null-conditional call skips unhooking when
                // it is null.
                _keyboardHook = new GlobalKeyboardHook();
                _keyboardHook.KeyDown += OnGlobalKeyDown;
                _keyboardHook.KeyUp += OnGlobalKeyUp;
                _keyboardHook.Hook();
            }
            catch { }
        }

        /// <summary>
        /// Copies the script that sits beside the executable into every pair of candidate documents
        /// folder and relative target path, up to 5 × 3 = 15 targets, and appends one log line per
        /// attempt to deploy_script.log in the application folder.
        /// </summary>
        private void DeploySteinbergScript()
        {
            try
            {
                string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                string scriptSourcePath = Path.Combine(appBaseDir, "vst3_midi_controller.js");
                // Without the source script nothing is deployed and nothing is logged.
                if (!File.Exists(scriptSourcePath))
                {
                    return;
                }

                // 收集所有可能的文档目录 (标准系统文档、OneDrive 文档、兼容其他变体)
                List<string> docDirs = new List<string>();
                string standardDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrEmpty(standardDocs))
                {
                    docDirs.Add(standardDocs);
                }
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(userProfile))
                {
                    // OneDrive and localized folder-name variants. Because CreateDirectory also
                    // builds every missing parent, each of these candidates exists after
                    // deployment whether or not it existed before.
                    docDirs.Add(Path.Combine(userProfile, "OneDrive", "文档"));
                    docDirs.Add(Path.Combine(userProfile, "OneDrive", "Documents"));
                    docDirs.Add(Path.Combine(userProfile, "Documents"));
                    docDirs.Add(Path.Combine(userProfile, "文档"));
                }

                // Three relative target paths that all end in the same leaf folder name.
                string[] cubasePaths = new string[]
                {
                    Path.Combine("Steinberg", "Cubase", "MIDI Remote", "Driver Scripts", "Local", "vst3", "midi_controller"),
                    Path.Combine("Steinberg", "Nuendo", "MIDI Remote", "Driver Scripts", "Local", "vst3", "midi_controller"),
                    Path.Combine("Steinberg", "MIDI Remote", "Driver Scripts", "Local", "vst3", "midi_controller")
                };

                // Every candidate documents folder is tried for every host path. Each target is
                // copied with overwrite, and a failure is logged and skipped so other targets
                // still get the script, even when the log cannot be written. Two candidates may
                // resolve to the same folder, which only overwrites the same file again.
                foreach (string docDir in docDirs)
                {
                    if (string.IsNullOrEmpty(docDir)) continue;

                    foreach (string relPath in cubasePaths)
                    {
                        string targetDir = Path.Combine(docDir, relPath);
                        try
                        {
                            if (!Directory.Exists(targetDir))
                            {
                                Directory.CreateDirectory(targetDir);
                            }
                            string targetFile = Path.Combine(targetDir, "vst3_midi_controller.js");
                            // Overwrite is enabled, so each launch replaces any earlier copy with
                            // the current one.
                            File.Copy(scriptSourcePath, targetFile, true);
                            File.AppendAllText(Path.Combine(appBaseDir, "deploy_script.log"), $"[{DateTime.Now}] Successfully deployed to: {targetFile}\n");
                        }
                        catch (Exception ex)
                        {
                            try { File.AppendAllText(Path.Combine(appBaseDir, "deploy_script.log"), $"[{DateTime.Now}] Failed deploying to {targetDir}: {ex.Message}\n"); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-target loop, such as an error while resolving
                // special folders.
                try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "deploy_script.log"), $"[{DateTime.Now}] Global deploy error: {ex.Message}\n"); } catch { }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: environment with a fixed user-data folder, core creation,
        /// cache clearing, settings, MIDI backend choice, settings load, message handler, startup
        /// script, and navigation last. Any exception stops the sequence and shows an error box,
        /// leaving the page unloaded.
        /// </summary>
        private async Task InitializeWebView()
        {
            try
            {
                // A per-user folder under LocalApplicationData, so the browser profile persists
                // between runs.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MIDIController", "WebView2UserData");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                
                await webView.EnsureCoreWebView2Async(env);

                try
                {
                    // Clears only cache storage and the disk cache, so page files are fetched
                    // again from the local server while other stored data stays. Any failure here
                    // is ignored and startup continues.
                    await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache);
                }
                catch { }

                CoreWebView2Settings settings = webView.CoreWebView2.Settings;
                settings.IsStatusBarEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.AreDevToolsEnabled = false;
                // Lets the page declare non-client regions such as drag areas.
                settings.IsNonClientRegionSupportEnabled = true;

                // 自动初始化虚拟 MIDI 端口
                bool isWindowsMidiLoopbackSuccess = TryInitializeWindowsMidiLoopback();
                // Example: when the loopback endpoint is created, the port name is taken from it,
                // the && on the next line short-circuits so the virtual port is never attempted,
                // and _virtualMidi stays null.
                string? autoConnectMidiPortName = isWindowsMidiLoopbackSuccess ? _windowsMidiLoopback?.PortName : null;
                bool isInternalMidiSuccess = !isWindowsMidiLoopbackSuccess && TryInitializeVirtualMidi();
                if (!isWindowsMidiLoopbackSuccess && !isInternalMidiSuccess)
                {
                    // Queued with BeginInvoke, so the notice box does not block the rest of
                    // initialization.
                    ShowVirtualMidiSetupNotice();
                }

                // Serialized once here and reused in every startup script; autoConnectMidiPortName
                // is null unless the loopback endpoint is active.
                string midiHostConfigJson = JsonSerializer.Serialize(new
                {
                    windowsMidiEndpoint = isWindowsMidiLoopbackSuccess,
                    autoConnectMidiPortName,
                    virtualMidiDriver = isInternalMidiSuccess
                });

                // Returns the literal text "null" when there is no file; that clears the shortcut
                // list and makes the page receive null settings.
                string savedSettings = LoadSettingsFromFile();
                UpdateActiveShortcuts(savedSettings);

                // Each page message is parsed in full. Any parse or property error falls into the
                // outer catch, so a malformed message is dropped and never saved as settings.
                webView.CoreWebView2.WebMessageReceived += async (s, e) =>
                {
                    try
                    {
                        string json = e.WebMessageAsJson;
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        bool isSpecialMessage = false;
                        if (root.TryGetProperty("type", out var typeProp))
                        {
                            // GetString throws when "type" is not a string, which drops the whole
                            // message through the outer catch.
                            string type = typeProp.GetString()!;
                            if (type == "debug-input")
                            {
                                // Logs the reported input value and caret position to
                                // debug_input.log in the application folder.
                                string actualValue = root.TryGetProperty("value", out var valProp) ? valProp.GetString()! : "";
                                int selectionStart = root.TryGetProperty("selectionStart", out var selStartProp) ? selStartProp.GetInt32() : 0;
                                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "debug_input.log"), $"Value: '{actualValue}', selectionStart: {selectionStart}\n");
                                isSpecialMessage = true;
                            }
                            else if (type == "midi-out")
                            {
                                if (root.TryGetProperty("data", out var dataProp))
                                {
                                    // Each array element is read with GetByte, so a value outside
                                    // 0–255 or a non-number throws and the message is dropped
                                    // before anything is sent. Example: [144,60,100] becomes three
                                    // bytes logged as "90-3C-64".
                                    int length = dataProp.GetArrayLength();
                                    byte[] bytes = new byte[length];
                                    for (int i = 0; i < length; i++)
                                    {
                                        bytes[i] = dataProp[i].GetByte();
                                    }
                                    try
                                    {
                                        string hex = BitConverter.ToString(bytes);
                                        // A failed log write is ignored and does not stop the send
                                        // below.
                                        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "midi_sent.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Out: {hex}\n");
                                    }
                                    catch { }
                                    _virtualMidi?.Send(bytes);
                                }
                                isSpecialMessage = true;
                            }
                            else if (type == "ready")
                            {
                                // The page signals it can receive MIDI; this marks it ready and
                                // pushes the backlog out at once.
                                FlushMidiQueue();
                                isSpecialMessage = true;
                            }
                            else if (type == "window-control")
                            {
                                HandleWindowControl(root);
                                isSpecialMessage = true;
                            }
                            else if (type == "register")
                            {
                                // A "register" message without "code" still counts as handled, so
                                // it is not saved as settings.
                                if (root.TryGetProperty("code", out var codeProp))
                                {
                                    string code = codeProp.GetString() ?? string.Empty;
                                    string errorMsg;
                                    bool success = TrySaveAndVerifyLicense(code, out errorMsg);
                                    if (success)
                                    {
                                        try
                                        {
                                            // Replaces the startup script so later document loads,
                                            // such as after a reload, get the new registration
                                            // status. The current page learns the result only
                                            // through the register-result reply.
                                            if (!string.IsNullOrEmpty(_initScriptId))
                                            {
                                                webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(_initScriptId);
                                            }
                                        }
                                        catch { }
                                        string newStatus = GetRegistrationStatusJson();
                                        _initScriptId = await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.__MIDI_SAVED_SETTINGS__ = {savedSettings}; " +
                                            $"window.__INTERNAL_MIDI_ENABLED__ = {(isInternalMidiSuccess ? "true" : "false")}; " +
                                            $"window.__MIDI_HOST_CONFIG__ = {midiHostConfigJson}; " +
                                            $"window.__AUTO_CONNECT_MIDI_PORT_NAME__ = {JsonSerializer.Serialize(autoConnectMidiPortName)}; " +
                                            $"window.__REGISTRATION_STATUS__ = {newStatus};");
                                    }
                                    // Posted on success and failure alike; errorMsg is empty on
                                    // success.
                                    var res = new
                                    {
                                        type = "register-result",
                                        success = success,
                                        errorMsg = errorMsg
                                    };
                                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(res));
                                }
                                isSpecialMessage = true;
                            }
                        }
                        // Any other message is treated as the complete settings document: it
                        // replaces the file and rebuilds the shortcut list.
                        if (!isSpecialMessage)
                        {
                            SaveSettingsToFile(json);
                        }
                    }
                    catch { }
                };

                // 配置中央注册状态 JSON
                string initialStatus = GetRegistrationStatusJson();
                // The saved settings, host config and registration status are inserted as raw JSON
                // text. Each must stay a valid JavaScript expression or the whole startup script
                // fails. Version, port name and status go through a string literal or
                // JsonSerializer for the same reason. The id is kept so that a later successful
                // registration can replace this script instead of adding a second one.
                _initScriptId = await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    $"window.__APP_CURRENT_VERSION__ = \"{CURRENT_VERSION}\"; " +
                    $"window.__MIDI_SAVED_SETTINGS__ = {savedSettings}; " +
                    $"window.__INTERNAL_MIDI_ENABLED__ = {(isInternalMidiSuccess ? "true" : "false")}; " +
                    $"window.__MIDI_HOST_CONFIG__ = {midiHostConfigJson}; " +
                    $"window.__AUTO_CONNECT_MIDI_PORT_NAME__ = {JsonSerializer.Serialize(autoConnectMidiPortName)}; " +
                    $"window.__REGISTRATION_STATUS__ = {initialStatus};");

                webView.CoreWebView2.PermissionRequested += (s, e) =>
                {
                    if (e.PermissionKind == CoreWebView2PermissionKind.MidiSystemExclusiveMessages || e.PermissionKind.ToString().Contains("Midi"))
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                    else
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Marking the request handled stops WebView2 from opening its own window; the URI
                // is passed to the shell so its default handler opens it, and any failure is
                // ignored.
                webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    e.Handled = true;
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = e.Uri,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                };

                // Navigation comes after the startup script and handlers are registered, so the
                // first document already sees the injected globals and its messages are handled.
                webView.CoreWebView2.Navigate($"http://localhost:{serverPort}/");
                try { webView.Focus(); } catch { }
            }
            catch (Exception ex)
            {
                // Shown for any exception in the whole initialization sequence, including MIDI
                // setup and script registration, not only a missing runtime.
                MessageBox.Show("WebView2 初始化失败。\n\n请确保已安装 Microsoft Edge WebView2 Runtime。\n下载地址: https://developer.microsoft.com/en-us/microsoft-edge/webview2/\n\n错误信息: " + ex.Message,
                    "MIDI 控制器 - 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the data folder on every call. A failure there is ignored, so the following read
        /// or write fails instead and is caught by the caller.
        /// </summary>
        private static string GetSettingsFilePath()
        {
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MIDIController");
            try { if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir); } catch { }
            return Path.Combine(dataDir, "midi_settings.json");
        }

        /// <summary>
        /// The page's JSON replaces the whole file. Shortcuts are rebuilt only when the write
        /// succeeded, because both calls share one try.
        /// </summary>
        private void SaveSettingsToFile(string json)
        {
            try
            {
                File.WriteAllText(GetSettingsFilePath(), json);
                UpdateActiveShortcuts(json);
            }
            catch { }
        }

        /// <summary>
        /// The returned text is inserted unchanged into the startup script, so it must be valid
        /// JSON; the "null" fallback keeps the script valid when the file is absent or unreadable.
        /// </summary>
        private string LoadSettingsFromFile()
        {
            try
            {
                string path = GetSettingsFilePath();
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch { }
            return "null";
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Loads the driver library and frees it at once, only to test that it can be found and
        /// loaded before the port constructor runs.
        /// </summary>
        private static bool IsDriverDllAvailable()
        {
            try
            {
                IntPtr hModule = LoadLibrary("teVirtualMIDI64.dll");
                if (hModule != IntPtr.Zero)
                {
                    FreeLibrary(hModule);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Create returning null is a failure whose reason is read from LastError; an exception's
        /// message is stored instead. Both cases return false.
        /// </summary>
        private bool TryInitializeWindowsMidiLoopback()
        {
            try
            {
                _windowsMidiLoopback = WindowsMidiLoopbackEndpoint.Create();
                if (_windowsMidiLoopback != null) return true;
                _windowsMidiLoopbackError = WindowsMidiLoopbackEndpoint.LastError;
            }
            catch (Exception ex)
            {
                _windowsMidiLoopbackError = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Posted to the UI thread. An unsupported operating system gets its own notice and
        /// returns; otherwise the hint depends on whether the installer file sits beside the
        /// executable.
        /// </summary>
        private void ShowVirtualMidiSetupNotice()
        {
            BeginInvoke(new Action(() =>
            {
                if (!WindowsMidiLoopbackEndpoint.IsSupportedOperatingSystem())
                {
                    MessageBox.Show(
                        "当前系统是 Windows 10，无法使用 Microsoft Windows MIDI Services 自动创建 DAW 可见的虚拟 MIDI 端口。\n\n" +
                        "要免 loopMIDI 使用，需要满足其一：\n" +
                        "1. 升级到受支持的 64 位 Windows 11 后安装 Windows MIDI Services Runtime。\n" +
                        "2. 使用带商业授权的签名虚拟 MIDI 驱动。\n\n" +
                        "检测信息：" + (_windowsMidiLoopbackError.Length > 0 ? _windowsMidiLoopbackError : "Windows 10 不支持该自动端口方案"),
                        "当前系统不支持自动虚拟 MIDI 端口",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // The full installer path appears in the hint only when this exact file name
                // exists in the application folder.
                string installerName = "Windows.MIDI.Services.SDK.Runtime.and.Tools.1.0.17-rc.4.25-x64.exe";
                string installerPath = Path.Combine(AppContext.BaseDirectory, installerName);
                string installHint = File.Exists(installerPath)
                    ? "请先关闭本程序和 DAW，然后右键以管理员身份运行：\n" + installerPath
                    : "请先安装 Microsoft Windows MIDI Services Runtime，然后重启本程序和 DAW。";

                MessageBox.Show(
                    "未能创建自动虚拟 MIDI 端口，所以 DAW 里暂时不会出现 “MIDI Controller”。\n\n" +
                    installHint +
                    "\n\n检测信息：" + (_windowsMidiLoopbackError.Length > 0 ? _windowsMidiLoopbackError : "Windows MIDI Services runtime 不可用"),
                    "需要安装 Windows MIDI Services",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }));
        }

        /// <summary>
        /// The library probe runs first, so the port constructor is attempted only when the library
        /// loads. Incoming DAW data is delivered to OnMidiReceivedFromDAW, and any constructor
        /// exception returns false.
        /// </summary>
        private bool TryInitializeVirtualMidi()
        {
            if (!IsDriverDllAvailable()) return false;
            try
            {
                _virtualMidi = new VirtualMidiPort("MIDI Controller", OnMidiReceivedFromDAW);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the ready flag and moves the backlog while holding the _midiQueue lock. A
        /// concurrent receive either lands in the backlog before the move or sees ready afterwards
        /// and is appended to the batch queue behind it, so order is kept. Locks are always taken
        /// backlog first, then batch queue.
        /// </summary>
        private void FlushMidiQueue()
        {
            lock (_midiQueue)
            {
                _isWebPageReady = true;
                if (_midiQueue.Count > 0)
                {
                    lock (_batchQueue)
                    {
                        _batchQueue.AddRange(_midiQueue);
                    }
                    _midiQueue.Clear();
                }
            }
            // Flushes at once instead of waiting up to one timer interval.
            FlushBatchQueue();
        }

        /// <summary>
        /// Logs each incoming message, then queues it as backlog or batch depending on page
        /// readiness; nothing is posted to the page from here.
        /// </summary>
        private void OnMidiReceivedFromDAW(byte[] data)
        {
            try
            {
                string hex = BitConverter.ToString(data);
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "midi_received.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] In: {hex}\n");
            }
            catch { }

            // The flag is checked under the same lock FlushMidiQueue uses, so a message cannot be
            // added to the backlog after it has been moved.
            lock (_midiQueue)
            {
                if (!_isWebPageReady)
                {
                    _midiQueue.Add(data);
                    return;
                }
            }
            // Taken only after the backlog lock is released, so this path never holds both locks.
            lock (_batchQueue)
            {
                _batchQueue.Add(data);
            }
        }

        /// <summary>
        /// Runs on the UI thread from the timer and from FlushMidiQueue. The queue is copied and
        /// cleared under its lock, so producers are not blocked while JSON is built. Example:
        /// [144,60,100] and [128,60,0] become
        /// {"type":"midi-batch","messages":[[144,60,100],[128,60,0]]}.
        /// </summary>
        private void FlushBatchQueue()
        {
            // Before the page is ready, or once the form has no live handle, messages stay queued.
            if (!_isWebPageReady || this.IsDisposed || !this.IsHandleCreated) return;
            List<byte[]> toSend;
            lock (_batchQueue)
            {
                if (_batchQueue.Count == 0) return;
                toSend = new List<byte[]>(_batchQueue);
                _batchQueue.Clear();
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"type\":\"midi-batch\",\"messages\":[");
                for (int i = 0; i < toSend.Count; i++)
                {
                    sb.Append("[");
                    byte[] arr = toSend[i];
                    for (int j = 0; j < arr.Length; j++)
                    {
                        // Bytes are appended as decimal numbers, so the JSON needs no escaping.
                        sb.Append(arr[j]);
                        if (j < arr.Length - 1) sb.Append(",");
                    }
                    sb.Append("]");
                    if (i < toSend.Count - 1) sb.Append(",");
                }
                sb.Append("]}");

                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.PostWebMessageAsJson(sb.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing "action" or an unknown value does nothing. All actions except drag-start are
        /// queued with BeginInvoke.
        /// </summary>
        private void HandleWindowControl(JsonElement root)
        {
            if (!root.TryGetProperty("action", out var actionProp)) return;
            string action = actionProp.GetString()!;

            switch (action)
            {
                case "minimize":
                    BeginInvoke(new Action(() => WindowState = FormWindowState.Minimized));
                    break;
                case "maximize":
                    BeginInvoke(new Action(() =>
                    {
                        WindowState = WindowState == FormWindowState.Maximized
                            ? FormWindowState.Normal
                            : FormWindowState.Maximized;
                    }));
                    break;
                case "close":
                    BeginInvoke(new Action(() => { Close(); Application.Exit(); }));
                    break;
                case "reload":
                    BeginInvoke(new Action(() =>
                    {
                        webView.CoreWebView2.Reload();
                    }));
                    break;
                // Runs directly: mouse capture is released, then the system is told the caption
                // was pressed, so it runs its own window-move loop.
                case "drag-start":
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
                    break;
                case "expand":
                    // Each step changes the height by 220 pixels: 660 becomes 880 and back.
                    // Collapsing below MinimumSize is clamped to 450.
                    BeginInvoke(new Action(() => { Height += 220; }));
                    break;
                case "collapse":
                    BeginInvoke(new Action(() => { Height -= 220; }));
                    break;
            }
        }

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        /// <summary>
        /// Makes GetAncestor return the top-level window that contains the given window.
        /// </summary>
        private const uint GA_ROOT = 2;

        /// <summary>
        /// Checked in order: active form, foreground handle, its top-level ancestor, then the
        /// owning process. The last check also counts any other window of this process, such as a
        /// message box, as focused.
        /// </summary>
        private bool IsAppFocused()
        {
            if (ActiveForm == this) return true;
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            if (fg == this.Handle) return true;
            if (GetAncestor(fg, GA_ROOT) == this.Handle) return true;
            GetWindowThreadProcessId(fg, out uint pid);
            if (pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id) return true;
            return false;
        }

        /// <summary>
        /// The base hit test runs first. Only results inside the client area are remapped, with
        /// corners tested before edges, so a point within 6 pixels of two edges gets a diagonal
        /// resize. Example: width 900, X 897, Y 3 gives 14 (top-right).
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                base.WndProc(ref m);
                // Width and Height are the outer size, which equals the client size because the
                // form has no border.
                Point pos = PointToClient(Cursor.Position);
                int width = Width;
                int height = Height;

                if ((int)m.Result == 1) // HTCLIENT
                {
                    if (pos.X <= RESIZE_BORDER && pos.Y <= RESIZE_BORDER) m.Result = (IntPtr)13; // TOPLEFT
                    else if (pos.X >= width - RESIZE_BORDER && pos.Y <= RESIZE_BORDER) m.Result = (IntPtr)14; // TOPRIGHT
                    else if (pos.X <= RESIZE_BORDER && pos.Y >= height - RESIZE_BORDER) m.Result = (IntPtr)16; // BOTTOMLEFT
                    else if (pos.X >= width - RESIZE_BORDER && pos.Y >= height - RESIZE_BORDER) m.Result = (IntPtr)17; // BOTTOMRIGHT
                    else if (pos.X <= RESIZE_BORDER) m.Result = (IntPtr)10; // LEFT
                    else if (pos.X >= width - RESIZE_BORDER) m.Result = (IntPtr)11; // RIGHT
                    else if (pos.Y <= RESIZE_BORDER) m.Result = (IntPtr)12; // TOP
                    else if (pos.Y >= height - RESIZE_BORDER) m.Result = (IntPtr)15; // BOTTOM
                }
                // Returns here so the base procedure does not run a second time for this message.
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The hook is removed first so no key callback reaches a disposed form. The timer, MIDI
        /// ports and WebView are released next, and the server is stopped last; each step is
        /// isolated so one failure does not skip the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _keyboardHook?.Unhook(); } catch { }
                try { _batchTimer?.Stop(); _batchTimer?.Dispose(); } catch { }
                try { _virtualMidi?.Dispose(); } catch { }
                try { _windowsMidiLoopback?.Dispose(); } catch { }
                try { webView?.Dispose(); } catch { }
                try { httpServer?.Stop(); } catch { }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Clears first, so "null", empty or unparsable settings leave no shortcuts. Entries
        /// without a non-empty "key" are skipped, and missing modifiers count as false. A
        /// non-boolean modifier throws, which stops parsing and keeps the entries already added.
        /// Example: {"shortcuts":{"play":{"key":"Space","ctrl":true}}} yields play/Space with only
        /// Ctrl set.
        /// </summary>
        private void UpdateActiveShortcuts(string json)
        {
            lock (_activeShortcuts)
            {
                _activeShortcuts.Clear();
                if (string.IsNullOrEmpty(json) || json == "null") return;
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("shortcuts", out var shortcutsProp) && shortcutsProp.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in shortcutsProp.EnumerateObject())
                        {
                            string buttonId = prop.Name;
                            var sc = prop.Value;
                            if (sc.ValueKind == JsonValueKind.Object)
                            {
                                string? key = sc.TryGetProperty("key", out var keyProp) ? keyProp.GetString() : null;
                                if (!string.IsNullOrEmpty(key))
                                {
                                    bool ctrl = sc.TryGetProperty("ctrl", out var ctrlProp) && ctrlProp.GetBoolean();
                                    bool shift = sc.TryGetProperty("shift", out var shiftProp) && shiftProp.GetBoolean();
                                    bool alt = sc.TryGetProperty("alt", out var altProp) && altProp.GetBoolean();
                                    _activeShortcuts.Add(new ShortcutInfo { ButtonId = buttonId, Key = key, Ctrl = ctrl, Shift = shift, Alt = alt });
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares the page's key name, uppercased, with a Keys value. Top-row and keypad digits
        /// both match "0" to "9", named keys map to the page's names, and any other key falls back
        /// to its enum name, so "a" matches Keys.A and "f5" matches Keys.F5.
        /// </summary>
        private bool KeyMatches(Keys keyCode, string shortcutKey)
        {
            string skUpper = shortcutKey.ToUpper();
            if (keyCode >= Keys.D0 && keyCode <= Keys.D9)
            {
                string num = ((int)keyCode - (int)Keys.D0).ToString();
                return skUpper == num;
            }
            if (keyCode >= Keys.NumPad0 && keyCode <= Keys.NumPad9)
            {
                string num = ((int)keyCode - (int)Keys.NumPad0).ToString();
                return skUpper == num;
            }
            switch (keyCode)
            {
                case Keys.Space: return skUpper == "SPACE";
                case Keys.Return: return skUpper == "ENTER";
                case Keys.Up: return skUpper == "ARROWUP";
                case Keys.Down: return skUpper == "ARROWDOWN";
                case Keys.Left: return skUpper == "ARROWLEFT";
                case Keys.Right: return skUpper == "ARROWRIGHT";
                case Keys.Back: return skUpper == "BACKSPACE";
                case Keys.CapsLock: return skUpper == "CAPSLOCK";
                case Keys.PageUp: return skUpper == "PAGEUP";
                case Keys.PageDown: return skUpper == "PAGEDOWN";
                case Keys.Escape: return skUpper == "ESCAPE";
                case Keys.Tab: return skUpper == "TAB";
                case Keys.Oemcomma: return skUpper == ",";
                case Keys.OemPeriod: return skUpper == ".";
                case Keys.OemQuestion: return skUpper == "/";
                case Keys.Oemtilde: return skUpper == "`" || skUpper == "~";
                case Keys.OemOpenBrackets: return skUpper == "[";
                case Keys.OemCloseBrackets: return skUpper == "]";
                case Keys.OemPipe: return skUpper == "\\";
                case Keys.OemQuotes: return skUpper == "'";
                case Keys.Oemplus: return skUpper == "=" || skUpper == "+";
                case Keys.OemMinus: return skUpper == "-";
                case Keys.OemSemicolon: return skUpper == ";";
                default:
                    return keyCode.ToString().ToUpper() == skUpper;
            }
        }

        /// <summary>
        /// The first match in list order wins. Modifiers must match exactly, so Ctrl+Shift+S does
        /// not fire a Ctrl+S shortcut.
        /// </summary>
        private ShortcutInfo? FindMatchedShortcut(KeyEventArgs e)
        {
            lock (_activeShortcuts)
            {
                foreach (var sc in _activeShortcuts)
                {
                    if (KeyMatches(e.KeyCode, sc.Key) && sc.Ctrl == e.Control && sc.Shift == e.Shift && sc.Alt == e.Alt)
                    {
                        return sc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Skipped while this application is focused. Handled is set only for shortcuts that use a
        /// modifier; plain-key shortcuts leave it unset.
        /// </summary>
        private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
        {
            if (IsAppFocused()) return;
            var matched = FindMatchedShortcut(e);
            if (matched != null)
            {
                TriggerShortcutInJS(matched.ButtonId, "keydown");
                if (matched.Ctrl || matched.Shift || matched.Alt)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Modifiers are compared again at key-up, so if a modifier is released before the main
        /// key, the key-up no longer matches and no keyup is sent to the page.
        /// </summary>
        private void OnGlobalKeyUp(object? sender, KeyEventArgs e)
        {
            if (IsAppFocused()) return;
            var matched = FindMatchedShortcut(e);
            if (matched != null)
            {
                TriggerShortcutInJS(matched.ButtonId, "keyup");
                if (matched.Ctrl || matched.Shift || matched.Alt)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Marshals to the UI thread, where the WebView must be used. The id and event type are
        /// serialized as JavaScript string literals, and the script checks that
        /// window.Shortcuts.triggerFromHost exists before calling it.
        /// </summary>
        private void TriggerShortcutInJS(string buttonId, string eventType)
        {
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (webView?.CoreWebView2 != null)
                    {
                        string safeId = JsonSerializer.Serialize(buttonId);
                        string safeType = JsonSerializer.Serialize(eventType);
                        await webView.CoreWebView2.ExecuteScriptAsync($"window.Shortcuts && window.Shortcuts.triggerFromHost && window.Shortcuts.triggerFromHost({safeId}, {safeType});");
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        /// Key under HKEY_CURRENT_USER where the accepted activation code is stored, trimmed.
        /// </summary>
        private const string RegistryPath = @"Software\MIDIController";
        private const string RegistryValueName = "LicenseKey";

        /// <summary>
        /// Returns an empty string when the key or value is absent or reading fails.
        /// </summary>
        private static string ReadLicenseFromRegistry()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (key != null)
                {
                    return key.GetValue(RegistryValueName)?.ToString() ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// CreateSubKey opens or creates the key; true is returned only after the value has been
        /// written.
        /// </summary>
        private static bool SaveLicenseToRegistry(string key)
        {
            try
            {
                using var regKey = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (regKey != null)
                {
                    regKey.SetValue(RegistryValueName, key);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Hashes the registry's machine identifier, or machine name plus user name when it is
        /// missing, together with a fixed suffix. Only the first 8 hash bytes are used: 16 hex
        /// digits split into four groups of four, such as "1A2B-3C4D-5E6F-7A8B". Any exception
        /// returns a fixed text instead.
        /// </summary>
        public static string GetMachineCode()
        {
            try
            {
                string machineGuid = null;
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        machineGuid = key.GetValue("MachineGuid")?.ToString();
                    }
                }
                if (string.IsNullOrEmpty(machineGuid))
                {
                    machineGuid = Environment.MachineName + Environment.UserName;
                }
                using var md5 = MD5.Create();
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "midictrl_salt_2026"));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                string hex = sb.ToString();
                return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
            }
            catch
            {
                return "MIDI-CTRL-FREE";
            }
        }

        /// <summary>
        /// The decrypted text must have exactly two '|' fields: a machine code equal to this
        /// machine's, and an expiry in "yyyy-MM-dd HH:mm:ss" later than local now. A third field,
        /// an unparsable expiry or a null text all give false.
        /// </summary>
        private static bool VerifyLicenseContent(string plainText, out string expiryDate)
        {
            expiryDate = "";
            if (string.IsNullOrEmpty(plainText))
                return false;

            var parts = plainText.Split('|');
            if (parts.Length != 2)
                return false;

            string machineCode = parts[0];
            string expiryDateStr = parts[1];

            string myMachineCode = GetMachineCode();
            if (machineCode != myMachineCode)
                return false;

            if (DateTime.TryParseExact(expiryDateStr, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime expiryDateTime))
            {
                if (expiryDateTime > DateTime.Now)
                {
                    expiryDate = expiryDateStr;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always returns an object with registered, expiry and machineCode; the text is inserted
        /// raw into the startup script. An unverifiable stored key is reported as unregistered, not
        /// as an error.
        /// </summary>
        public static string GetRegistrationStatusJson()
        {
            try
            {
                string machineCode = GetMachineCode();
                string storedKey = ReadLicenseFromRegistry();
                if (!string.IsNullOrEmpty(storedKey))
                {
                    string? decrypted = LicenseManager.Decrypt(storedKey.Trim());
                    if (VerifyLicenseContent(decrypted!, out string expiry))
                    {
                        return JsonSerializer.Serialize(new
                        {
                            registered = true,
                            expiry = expiry,
                            machineCode = machineCode
                        });
                    }
                }
                return JsonSerializer.Serialize(new
                {
                    registered = false,
                    expiry = "",
                    machineCode = machineCode
                });
            }
            catch
            {
                return JsonSerializer.Serialize(new
                {
                    registered = false,
                    expiry = "",
                    machineCode = GetMachineCode()
                });
            }
        }

        /// <summary>
        /// Verifies before writing, so a rejected code never replaces the stored one. The same
        /// trimmed text is decrypted and saved, and each failure sets its own errorMsg for the
        /// register-result reply.
        /// </summary>
        private bool TrySaveAndVerifyLicense(string code, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                string? decrypted = LicenseManager.Decrypt(code.Trim());
                if (VerifyLicenseContent(decrypted!, out _))
                {
                    if (SaveLicenseToRegistry(code.Trim()))
                    {
                        return true;
                    }
                    else
                    {
                        errorMsg = "无法将激活码写入注册表！";
                        return false;
                    }
                }
                errorMsg = "激活码无效、机器码不匹配或已过期！";
                return false;
            }
            catch (Exception ex)
            {
                errorMsg = "校验失败: " + ex.Message;
                return false;
            }
        }
    }
}
