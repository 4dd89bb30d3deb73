/*
 * Hosts the record book in a WebView2 window, aimed either at a saved company address or at a Node
 * server launched from this program's own folder. Main picks the data folder and runs the form,
 * whose Shown event calls Start. Start reads connection.json through SavedServer; without a saved
 * address it checks that the bundled files share one processor type, starts node.exe on a loopback
 * port and waits for its "Listening on" line. OpenView then creates the browser once and sends
 * every navigation through Trusted, passing other links to OpenOutside. OriginUri is the shared
 * state linking these steps, and choosing another server rewrites the file and relaunches the
 * program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class SitebookHost : Form {
  /// <summary>
  /// Set once in Main before the form exists. ConnectionFile, the browser profile and the server's
  /// ENJOY_APP_DATA all build on it, so they rely on Main having run first.
  /// </summary>
  private static string DataFolder;
  private static string Root = AppDomain.CurrentDomain.BaseDirectory;
  private WebView2 View = new WebView2();
  /// <summary>
  /// Stays null when a saved address is used, because only Start assigns it; StopServer checks for
  /// that.
  /// </summary>
  private Process Server;
  /// <summary>
  /// Assigned by Start before OpenView, from either the saved address or the address the server
  /// announces. Trusted compares scheme, host and port against it.
  /// </summary>
  private Uri OriginUri;
  /// <summary>
  /// Set before the first await in OpenView, so a later call only changes Source and never builds a
  /// second environment.
  /// </summary>
  private bool viewReady;

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

  [STAThread]
  private static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try {
      string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sitebook");
      string custom = Environment.GetEnvironmentVariable("SITEBOOK_DATA_DIR");
      // An empty or missing SITEBOOK_DATA_DIR falls back to LocalApplicationData\Sitebook. A
      // relative value is resolved against the current directory.
      DataFolder = string.IsNullOrEmpty(custom) ? local : Path.GetFullPath(custom);
      Directory.CreateDirectory(DataFolder);
      // Exceptions from the constructor or the message loop reach the catch below and set exit
      // code 1. Failures inside Start are handled by the Shown handler instead.
      Application.Run(new SitebookHost());
    } catch (Exception error) {
      Environment.ExitCode = 1;
      MessageBox.Show(error.Message, "Sitebook could not open", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  private SitebookHost() {
    Text = "Sitebook";
    Size = new System.Drawing.Size(1280, 840);
    MinimumSize = new System.Drawing.Size(900, 640);
    StartPosition = FormStartPosition.CenterScreen;
    View.Dock = DockStyle.Fill;
    Controls.Add(View);

    MenuStrip menu = new MenuStrip();
    ToolStripMenuItem book = new ToolStripMenuItem("Book");
    book.DropDownItems.Add(new ToolStripMenuItem("Use the company book...", null, (s, e) => { AskForServer(); }));
    // Saving an empty value makes SavedServer return "", so the relaunched program starts its own
    // bundled server.
    book.DropDownItems.Add(new ToolStripMenuItem("Use the book on this computer", null, (s, e) => { SaveServer(""); Restart(); }));
    book.DropDownItems.Add(new ToolStripSeparator());
    book.DropDownItems.Add(new ToolStripMenuItem("Open Recent…", null, (s, e) => {
      if (View.CoreWebView2 != null) {
        // The null check skips this before OpenView has created the core. The ?. makes the click
        // do nothing on a page without that element.
        View.CoreWebView2.ExecuteScriptAsync("document.getElementById('open-recent-records')?.click()");
      }
    }));
    book.DropDownItems.Add(new ToolStripMenuItem("Print", null, (s, e) => {
      if (View.CoreWebView2 != null) {
        View.CoreWebView2.ExecuteScriptAsync("window.print()");
      }
    }, Keys.Control | Keys.P));
    menu.Items.Add(book);
    MainMenuStrip = menu;
    // The menu is added after the view, so docking places it at the top and the Fill view takes
    // the remaining space.
    Controls.Add(menu);

    // Start runs after the window is first shown. If it throws, the error is shown and the window
    // closes, which raises FormClosing and so calls StopServer.
    Shown += async (s, e) => {
      try {
        await Start();
      } catch (Exception error) {
        MessageBox.Show(this, error.Message, "Sitebook");
        Close();
      }
    };
    FormClosing += (s, e) => StopServer();
  }

  private async Task Start() {
    string saved = SavedServer();
    // A usable saved address skips the bundled server entirely.
    if (!string.IsNullOrEmpty(saved)) {
      OriginUri = new Uri(saved);
      await OpenView();
      return;
    }
    var node = Path.Combine(Root, "runtime", "node.exe");
    var server = Path.Combine(Root, "web", "server.mjs");
    var loader = Path.Combine(Root, "WebView2Loader.dll");
    if (!File.Exists(node) || !File.Exists(server) || !File.Exists(loader)) {
      throw new Exception("Sitebook's files are incomplete. Keep every file in this folder together.");
    }
    var nodeMachine = PeMachine(node);
    var loaderMachine = PeMachine(loader);
    // PeMachine returns 0 for anything that is not a readable PE file. node.exe and
    // WebView2Loader.dll must report the same machine type.
    if (nodeMachine == 0 || nodeMachine != loaderMachine) {
      throw new Exception("Sitebook's files are mixed together from different packages. Keep the Intel/AMD folder and the ARM folder separate.");
    }
    try {
      // This throws only when Windows reports a native machine and none of these match node.exe's
      // type: the native type, this process's reported type, or this executable's own header type.
      // If the native type differs but this executable's header matches node, there is no error.
      if (IsWow64Process2(Process.GetCurrentProcess().Handle, out ushort processMachine, out ushort nativeMachine) &&
          nativeMachine != 0 && nativeMachine != nodeMachine && processMachine != nodeMachine &&
          PeMachine(Process.GetCurrentProcess().MainModule.FileName) != nodeMachine) {
        throw new Exception("This Sitebook folder is for a different kind of Windows PC. Intel or AMD needs the Windows-x64 folder. ARM needs the Windows-ARM64 folder.");
      }
    } catch (EntryPointNotFoundException) {
      // Older Windows has no IsWow64Process2.
    }

    int port = FreePort();
    var ready = new TaskCompletionSource<Uri>();
    // The server path is quoted so that spaces in the install folder stay a single argument.
    var info = new ProcessStartInfo(node, Quote(server)) {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      WorkingDirectory = Path.Combine(Root, "web")
    };
    info.EnvironmentVariables["PORT"] = port.ToString();
    // HOST pins the server to loopback, which matches the address check in the output handler
    // below.
    info.EnvironmentVariables["HOST"] = "127.0.0.1";
    info.EnvironmentVariables["ENJOY_APP_DATA"] = DataFolder;
    info.EnvironmentVariables["SITEBOOK_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
    // Removing these keeps settings inherited from the user's environment from changing how the
    // bundled runtime loads server.mjs.
    info.EnvironmentVariables.Remove("NODE_OPTIONS");
    info.EnvironmentVariables.Remove("NODE_PATH");
    Server = new Process { StartInfo = info, EnableRaisingEvents = true };
    Server.OutputDataReceived += (sender, e) => {
      if (e.Data == null || !e.Data.StartsWith("Listening on http://127.0.0.1:")) {
        return;
      }
      if (!Uri.TryCreate(e.Data.Substring("Listening on ".Length).Trim(), UriKind.Absolute, out Uri address) ||
          address.Scheme != "http" || address.Host != "127.0.0.1" || !string.IsNullOrEmpty(address.UserInfo) || address.Port <= 0) {
        return;
      }
      // TrySetResult makes any announcement after the first one do nothing.
      ready.TrySetResult(address);
    };
    // Error output is read and discarded, so the child never blocks on a full, unread pipe.
    Server.ErrorDataReceived += (sender, e) => { };
    Server.Exited += (s, e) => {
      // If node exits before announcing an address, Start fails right away with this message
      // instead of waiting out the timeout.
      if (!ready.Task.IsCompleted) {
        ready.TrySetException(new Exception("Sitebook stopped. Open it again. The book is still saved."));
      }
    };
    if (!Server.Start()) {
      throw new Exception("Sitebook could not start.");
    }
    Server.BeginOutputReadLine();
    Server.BeginErrorReadLine();
    Task timeout = Task.Delay(25000);
    // When the 25-second delay finishes first, startup is reported as too slow.
    if (await Task.WhenAny(ready.Task, timeout) != ready.Task) {
      throw new Exception("Sitebook took too long to open. Open it again.");
    }
    // Awaiting the finished task rethrows any exception set by the Exited handler.
    OriginUri = await ready.Task;
    await OpenView();
  }

  private async Task OpenView() {
    if (viewReady) {
      View.Source = OriginUri;
      return;
    }
    viewReady = true;
    // The browser profile lives under DataFolder\WebView, so it follows SITEBOOK_DATA_DIR.
    string data = Path.Combine(DataFolder, "WebView");
    Directory.CreateDirectory(data);
    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, data,
        new CoreWebView2EnvironmentOptions("--lang=en-US"));
    await View.EnsureCoreWebView2Async(environment);
    View.CoreWebView2.Settings.AreDevToolsEnabled = false;
    View.CoreWebView2.Settings.IsStatusBarEnabled = false;
    // Every top-level navigation is checked, including links clicked in the page. Anything outside
    // OriginUri is cancelled and handed to OpenOutside.
    View.CoreWebView2.NavigationStarting += (sender, e) => {
      if (Trusted(e.Uri)) {
        return;
      }
      e.Cancel = true;
      OpenOutside(e.Uri);
    };
    View.CoreWebView2.NewWindowRequested += (sender, e) => {
      // Popups never get their own window. Addresses that pass Trusted load in this view, and all
      // others go to OpenOutside.
      e.Handled = true;
      if (Trusted(e.Uri)) {
        View.CoreWebView2.Navigate(e.Uri);
      } else {
        OpenOutside(e.Uri);
      }
    };
    View.Source = OriginUri;
  }

  private bool Trusted(string uri) {
    if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target)) {
      return false;
    }
    // about:blank passes. Any other about: address falls through and fails the origin comparison.
    if (target.Scheme == "about" && target.AbsolutePath == "blank") {
      return true;
    }
    // Exactly this book's own address, and no other. Not "same port on this computer": another
    // site running here must not count as the book just because it answers locally.
    if (OriginUri == null) {
      return false;
    }
    return target.Scheme == OriginUri.Scheme && target.Host == OriginUri.Host && target.Port == OriginUri.Port
        && string.IsNullOrEmpty(target.UserInfo);
  }

  private static void OpenOutside(string uri) {
    if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target)) {
      return;
    }
    // Only web, mail and phone links reach the shell. Every other scheme is dropped without any
    // message.
    if (target.Scheme != "https" && target.Scheme != "http" && target.Scheme != "mailto" && target.Scheme != "tel") {
      return;
    }
    try {
      // UseShellExecute lets Windows choose the registered handler for the scheme.
      Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
    } catch {
      // No program is set to open this kind of link. Nothing left to do.
    }
  }

  private static string ConnectionFile => Path.Combine(DataFolder, "connection.json");

  private static string SavedServer() {
    try {
      if (!File.Exists(ConnectionFile)) {
        return "";
      }
      // The "server" value is read with a pattern rather than a JSON parser, then passed through
      // CleanServer again, so a hand-edited bad address reads as "".
      Match match = Regex.Match(File.ReadAllText(ConnectionFile), "\"server\"\\s*:\\s*\"([^\"]*)\"");
      return match.Success ? CleanServer(match.Groups[1].Value) : "";
    } catch {
      return "";
    }
  }

  // https, or http on this computer or the local network, and nothing after the address.
  private static string CleanServer(string value) {
    value = (value ?? "").Trim().TrimEnd('/');
    if (value.Length == 0 || !Uri.TryCreate(value, UriKind.Absolute, out Uri address)) {
      return "";
    }
    bool local = address.Host == "localhost" || address.Host == "127.0.0.1" ||
        address.Host.StartsWith("192.168.") || address.Host.StartsWith("10.");
    // Plain http is accepted only for the hosts listed above; https is accepted for any host.
    if (address.Scheme != "https" && !(address.Scheme == "http" && local)) {
      return "";
    }
    return address.GetLeftPart(UriPartial.Authority);
  }

  private static void SaveServer(string value) {
    // The whole file is rewritten each time. Quotes are stripped so that SavedServer's pattern can
    // read the value back.
    File.WriteAllText(ConnectionFile, "{\"server\": \"" + value.Replace("\"", "") + "\"}");
  }

  private void AskForServer() {
    using (Form box = new Form { Text = "Use the company book", Width = 520, Height = 190,
      FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
      MinimizeBox = false, MaximizeBox = false }) {
      Label prompt = new Label { Text = "The company's Sitebook address, such as https://book.yourcompany.com.au", Left = 12, Top = 14, Width = 480 };
      // The box is prefilled with the current saved address, or left empty when none is stored.
      TextBox entry = new TextBox { Left = 12, Top = 42, Width = 480, Text = SavedServer() };
      Button use = new Button { Text = "Use it", Left = 312, Width = 85, Top = 80, DialogResult = DialogResult.OK };
      Button cancel = new Button { Text = "Cancel", Left = 407, Width = 85, Top = 80, DialogResult = DialogResult.Cancel };
      box.Controls.AddRange(new Control[] { prompt, entry, use, cancel });
      box.AcceptButton = use;
      box.CancelButton = cancel;
      if (box.ShowDialog(this) != DialogResult.OK) {
        return;
      }
      string value = CleanServer(entry.Text);
      if (value.Length == 0) {
        MessageBox.Show(this, "The address must start with https://", "Sitebook");
        return;
      }
      SaveServer(value);
      // Restart closes this window, so nothing after this line relies on the form.
      Restart();
    }
  }

  // A different address means a different book, and this window cannot point at another one.
  private void Restart() {
    // The server is stopped before the relaunch. Close later raises FormClosing, which calls
    // StopServer again; that second call finds the process exited or has its error caught.
    StopServer();
    try {
      Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true });
    } catch {
      // If Windows refused, close anyway; opening Sitebook again starts it.
    }
    Close();
  }

  private static int FreePort() {
    try {
      // The fixed port is tried first by binding it briefly on loopback. If it is taken, the
      // SocketException falls through to the next step.
      TcpListener wanted = new TcpListener(IPAddress.Loopback, 47321);
      wanted.Start();
      wanted.Stop();
      return 47321;
    } catch (SocketException) {
    }
    // Port 0 lets the system choose a free port, which is read back before release. Node binds it
    // only afterwards.
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }

  private static string Quote(string value) {
    // Wraps the value in quotes and backslash-escapes any quotes inside it.
    return "\"" + value.Replace("\"", "\\\"") + "\"";
  }

  // Which kind of processor a file was built for, from its own bytes.
  private static ushort PeMachine(string path) {
    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
      // A file shorter than the 64-byte header, or not starting with the expected two marker
      // bytes, returns 0.
      if (stream.Length < 64) {
        return 0;
      }
      byte[] head = new byte[64];
      if (stream.Read(head, 0, 64) < 64 || head[0] != 0x4d || head[1] != 0x5a) {
        return 0;
      }
      // The 32-bit value at byte 60 gives the PE signature's position. It must leave room for the
      // 4-byte signature plus the 2-byte machine field.
      int offset = BitConverter.ToInt32(head, 60);
      if (offset <= 0 || offset > stream.Length - 6) {
        return 0;
      }
      stream.Position = offset;
      byte[] signature = new byte[6];
      if (stream.Read(signature, 0, 6) < 6 || signature[0] != 0x50 || signature[1] != 0x45) {
        return 0;
      }
      // The machine type is the 16-bit field that follows the 4-byte signature.
      return BitConverter.ToUInt16(signature, 4);
    }
  }

  private void StopServer() {
    try {
      if (Server != null && !Server.HasExited) {
        // Only the node.exe process itself is killed, and any error from it is swallowed.
        Server.Kill();
      }
    } catch {
      // The book is already saved; nothing is lost if the server is already gone.
    }
  }
}
