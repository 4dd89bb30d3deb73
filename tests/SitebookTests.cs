/*
 * Tests SitebookHost's private members by reflection. Call and SetField reach any static or
 * instance member, and each test points DataFolder and Root at its own folders. Tests that need a
 * window pass their body to OnWindow, which posts it to one shared window thread. OnWindow then
 * stops any server the body started and disposes the form. Pure helpers such as CleanServer,
 * Trusted, PeMachine and FreePort are called directly, with no window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Drives SitebookHost as Main joins it: its own form, Start, OpenView and menu items, reached by
// reflection where they are private, with DataFolder in a fresh folder for each test and the
// stand-ins of stubs/ laid out beside this assembly, where Start looks for them.
public class SitebookTests : IDisposable {
  /// <summary>
  /// With throwOnError true, a missing type fails the static initializer, so every test fails at
  /// once instead of meeting a null later.
  /// </summary>
  private static readonly Type Host = Type.GetType("SitebookHost, Sitebook", true);
  private static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// The "N" format gives 32 hex digits without hyphens, and xUnit makes a new instance for each
  /// test, so no two tests share a folder.
  /// </summary>
  private readonly string data = Path.Combine(Path.GetTempPath(), "sitebook-test-" + Guid.NewGuid().ToString("N"));

  public SitebookTests() {
    Directory.CreateDirectory(data);
    // These fields are static and shared by all tests, so each constructor resets them; this
    // undoes a test that repointed Root.
    SetField(null, "DataFolder", data);
    SetField(null, "Root", Beside);
  }

  public void Dispose() {
    try {
      // An IOException, such as from a file still in use, leaves the folder behind rather than
      // failing a test that already passed.
      Directory.Delete(data, true);
    } catch (IOException) {
    }
  }

  [Fact]
  public void StartWithoutSavedAddressOpensTheBundledServer() {
    OnWindow(async form => {
      await ShowAndWaitForView(form);
      Uri source = View(form).Source;
      Assert.Equal("http", source.Scheme);
      Assert.Equal("127.0.0.1", source.Host);
      Assert.Equal("/", source.AbsolutePath);
      Assert.False(Server(form).HasExited);
    });
  }

  [Fact]
  public void StartWithSavedAddressOpensItAndStartsNoServer() {
    File.WriteAllText(Path.Combine(data, "connection.json"), "{\"server\": \"https://localhost/some/path\"}");
    OnWindow(async form => {
      await (Task)Call(form, "Start");
      Assert.Equal(new Uri("https://localhost/"), View(form).Source);
      Assert.Null(Server(form));
    });
  }

  [Fact]
  public void ChosenBookIsSavedForTheNextStart() {
    Call(null, "SaveServer", Call(null, "CleanServer", " https://book.example.com/some/path/ "));
    Assert.Equal("https://book.example.com", Call(null, "SavedServer"));
    Call(null, "SaveServer", "");
    Assert.Equal("", Call(null, "SavedServer"));
  }

  [Fact]
  public void OpenRecentAndPrintSendTheirScriptsOnceTheViewIsOpen() {
    OnWindow(async form => {
      var book = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
      ToolStripItem recent = book.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "Open Recent…");
      ToolStripItem print = book.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "Print");
      TextWriter console = Console.Out;
      var output = new StringWriter();
      // Scripts show up only as console output, so Console.Out is captured here and restored in
      // the finally block for later tests.
      Console.SetOut(output);
      try {
        recent.PerformClick();
        print.PerformClick();
        // Before OpenView there is no view, so neither click sends a script.
        Assert.Equal("", output.ToString());
        // about:blank makes Load return before fetching anything, so OpenView needs no running
        // server.
        SetField(form, "OriginUri", new Uri("about:blank"));
        await (Task)Call(form, "OpenView");
        recent.PerformClick();
        print.PerformClick();
      } finally {
        Console.SetOut(console);
      }
      Assert.Equal("script: document.getElementById('open-recent-records')?.click()" + Environment.NewLine +
          "script: window.print()" + Environment.NewLine, output.ToString());
    });
  }

  [Fact]
  public void NavigationLeavesTheBookOnlyThroughOpenOutside() {
    OnWindow(async form => {
      SetField(form, "OriginUri", new Uri("http://localhost:47399/"));
      await (Task)Call(form, "OpenView");
      CoreWebView2 core = View(form).CoreWebView2;
      core.Navigate("http://localhost:47399/records");
      // Source can be checked right away because Load sets it before its first await.
      Assert.Equal(new Uri("http://localhost:47399/records"), View(form).Source);
      // The first address differs only in port and the second only in host spelling, so both are
      // cancelled and Source stays put.
      core.Navigate("http://localhost:47400/");
      core.Navigate("http://127.0.0.1:47399/");
      Assert.Equal(new Uri("http://localhost:47399/records"), View(form).Source);

      // The event args' constructor is internal, so only reflection with NonPublic can build one.
      var popup = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2NewWindowRequestedEventArgs),
          BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "http://localhost:47399/popup" }, null);
      // A field-like event keeps its handlers in a private field of the same name; it is read here
      // because nothing in CoreWebView2 raises NewWindowRequested.
      var handlers = (EventHandler<CoreWebView2NewWindowRequestedEventArgs>)typeof(CoreWebView2)
          .GetField("NewWindowRequested", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
      handlers(core, popup);
      Assert.True(popup.Handled);
      Assert.Equal(new Uri("http://localhost:47399/popup"), View(form).Source);
    });
  }

  [Fact]
  public void ClosingTheWindowStopsTheServer() {
    OnWindow(async form => {
      await ShowAndWaitForView(form);
      Process server = Server(form);
      form.Close();
      // WaitForExit returns false if the process is still running after 5 seconds.
      Assert.True(server.WaitForExit(5000));
    });
  }

  [Fact]
  public void CleanServerKeepsOnlyHttpsOrLocalHttpAddresses() {
    // The port is kept while the path and query are dropped.
    Assert.Equal("https://book.example.com:8443", Call(null, "CleanServer", "https://book.example.com:8443/a/b?c=d"));
    foreach (string local in new[] { "http://localhost:3000", "http://127.0.0.1", "http://192.168.1.5", "http://10.0.0.7" }) {
      Assert.Equal(local, Call(null, "CleanServer", local + "/path"));
    }
    // Null, blank and unparsable input all give "" rather than throwing.
    foreach (string bad in new[] { "http://book.example.com", "http://172.16.0.1", "ftp://book.example.com", "", "   ", null, "not an address" }) {
      Assert.Equal("", Call(null, "CleanServer", bad));
    }
  }

  [Fact]
  public void SavedServerReadsEmptyForMissingOrBadFiles() {
    string file = Path.Combine(data, "connection.json");
    Assert.Equal("", Call(null, "SavedServer"));
    File.WriteAllText(file, "{\"other\": \"https://book.example.com\"}");
    Assert.Equal("", Call(null, "SavedServer"));
    File.WriteAllText(file, "{\"server\": \"http://book.example.com\"}");
    Assert.Equal("", Call(null, "SavedServer"));
  }

  [Fact]
  public void TrustedAllowsOnlyAboutBlankAndTheBooksOwnOrigin() {
    // The object is built without running its constructor, so no form is created; Trusted reads
    // only OriginUri.
    object host = FormatterServices.GetUninitializedObject(Host);
    SetField(host, "OriginUri", new Uri("http://127.0.0.1:47321/"));
    Assert.True((bool)Call(host, "Trusted", "about:blank"));
    Assert.True((bool)Call(host, "Trusted", "http://127.0.0.1:47321/records?id=4"));
    // Each address differs from the origin in one way: the about: page, the port, the host
    // spelling, the scheme, or added user info.
    foreach (string other in new[] { "about:config", "http://127.0.0.1:47322/", "http://localhost:47321/",
        "https://127.0.0.1:47321/", "http://user@127.0.0.1:47321/", "not an address" }) {
      Assert.False((bool)Call(host, "Trusted", other));
    }
  }

  [Fact]
  public void PeMachineReadsTheMachineTypeOfPeFilesOnly() {
    byte[] pe = PeFile(0x8664);
    byte[] noMz = (byte[])pe.Clone();
    noMz[0] = 0;
    byte[] pastEnd = (byte[])pe.Clone();
    // Offset 60 holds the PE header's position; 200 lies past the end of this 70-byte file.
    pastEnd[60] = 200;
    // Ten bytes are too few to reach the offset at 60.
    Assert.Equal((ushort)0, Call(null, "PeMachine", WriteFile("short.exe", new byte[10])));
    Assert.Equal((ushort)0, Call(null, "PeMachine", WriteFile("nomz.exe", noMz)));
    Assert.Equal((ushort)0, Call(null, "PeMachine", WriteFile("pastend.exe", pastEnd)));
    Assert.Equal((ushort)0x14c, Call(null, "PeMachine", Path.Combine(Beside, "Sitebook.exe")));
  }

  [Fact]
  public void StartReportsIncompleteMixedAndStoppedFiles() {
    // A minimal root with empty runtime and web folders, whose server.mjs exits with code 3 as
    // soon as it runs.
    string root = Path.Combine(data, "app");
    Directory.CreateDirectory(Path.Combine(root, "runtime"));
    Directory.CreateDirectory(Path.Combine(root, "web"));
    SetField(null, "Root", root);
    File.WriteAllText(Path.Combine(root, "web", "server.mjs"), "process.exit(3);");
    File.Copy(Path.Combine(Beside, "WebView2Loader.dll"), Path.Combine(root, "WebView2Loader.dll"));
    OnWindow(async form => {
      // With node.exe missing, Start reports incomplete files. A PeFile(0x8664) node.exe makes it
      // report mixed files. The working node.exe copied from beside this assembly runs server.mjs,
      // which exits, so Start reports that Sitebook stopped.
      Exception error = await Assert.ThrowsAsync<Exception>(() => (Task)Call(form, "Start"));
      Assert.StartsWith("Sitebook's files are incomplete.", error.Message);
      File.WriteAllBytes(Path.Combine(root, "runtime", "node.exe"), PeFile(0x8664));
      error = await Assert.ThrowsAsync<Exception>(() => (Task)Call(form, "Start"));
      Assert.Contains("mixed together", error.Message);
      File.Copy(Path.Combine(Beside, "runtime", "node.exe"), Path.Combine(root, "runtime", "node.exe"), true);
      error = await Assert.ThrowsAsync<Exception>(() => (Task)Call(form, "Start"));
      Assert.StartsWith("Sitebook stopped.", error.Message);
    });
  }

  [Fact]
  public void FreePortTriesTheFixedPortFirst() {
    Assert.Equal(47321, Call(null, "FreePort"));
    // Holding 47321 with a loopback listener forces FreePort to return another port.
    var holder = new TcpListener(IPAddress.Loopback, 47321);
    holder.Start();
    try {
      Assert.NotEqual(47321, Call(null, "FreePort"));
    } finally {
      holder.Stop();
    }
  }

  // Mono's WindowsFormsSynchronizationContext posts to the thread that first made one, so every
  // test's window lives on this one thread with its message loop, as the program's window does.
  private static readonly SynchronizationContext WindowThread = StartWindowThread();

  private static SynchronizationContext StartWindowThread() {
    SynchronizationContext context = null;
    var ready = new ManualResetEventSlim();
    // The window thread is a background thread, so its endless Application.Run does not keep the
    // test process alive.
    var thread = new Thread(() => {
      context = new WindowsFormsSynchronizationContext();
      SynchronizationContext.SetSynchronizationContext(context);
      ready.Set();
      Application.Run();
    }) { IsBackground = true };
    // WinForms windows need a single-threaded apartment.
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    // This blocks until the thread has made its context, so the returned context is never null.
    ready.Wait();
    return context;
  }

  // Runs body with a new SitebookHost on the window thread, then stops whatever server it started.
  private static void OnWindow(Func<Form, Task> body) {
    var done = new TaskCompletionSource<bool>();
    // The context resumes each await inside the body on this same window thread.
    WindowThread.Post(async state => {
      var form = (Form)Activator.CreateInstance(Host, true);
      Exception failure = null;
      try {
        await body(form);
      } catch (Exception error) {
        failure = error;
      }
      // The server is stopped and awaited even when the body failed, so no node process outlives
      // its test.
      Call(form, "StopServer");
      Server(form)?.WaitForExit(5000);
      form.Dispose();
      if (failure == null) {
        done.SetResult(true);
      } else {
        done.SetException(failure);
      }
    }, null);
    // The test gives up after 60 seconds. GetResult rethrows the body's own exception instead of
    // wrapping it in an AggregateException.
    Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(60000), "the window's work did not finish");
    done.Task.GetAwaiter().GetResult();
  }

  // Shows the window, whose Shown event calls Start, and waits until the view has an address.
  private static async Task ShowAndWaitForView(Form form) {
    form.Show();
    // This polls every 100 ms, giving up after 300 tries, about 30 seconds.
    for (int tries = 0; View(form).Source == null; tries++) {
      Assert.True(tries < 300, "the view never opened");
      await Task.Delay(100);
    }
  }

  private static WebView2 View(Form form) {
    return (WebView2)Host.GetField("View", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
  }

  private static Process Server(Form form) {
    return (Process)Host.GetField("Server", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
  }

  private static object Call(object target, string name, params object[] args) {
    // One lookup finds private static and instance methods; static ones are invoked with a null
    // target.
    MethodInfo method = Host.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
    try {
      return method.Invoke(target, args);
    } catch (TargetInvocationException error) {
      // This rethrows the method's own exception with its stack, so Assert.ThrowsAsync sees the
      // real type; the throw after it is never reached.
      ExceptionDispatchInfo.Capture(error.InnerException).Throw();
      throw;
    }
  }

  private static void SetField(object target, string name, object value) {
    Host.GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
  }

  // The smallest file PeMachine reads as PE: the MZ header pointing at a PE signature and machine.
  private static byte[] PeFile(ushort machine) {
    // "MZ" goes at bytes 0 and 1, offset 64 at byte 60, and "PE" at bytes 64 and 65 followed by
    // two zero bytes. The machine value goes at bytes 68 and 69, in this machine's byte order.
    byte[] bytes = new byte[70];
    bytes[0] = 0x4d;
    bytes[1] = 0x5a;
    bytes[60] = 64;
    bytes[64] = 0x50;
    bytes[65] = 0x45;
    BitConverter.GetBytes(machine).CopyTo(bytes, 68);
    return bytes;
  }

  private string WriteFile(string name, byte[] bytes) {
    // The file goes in the test's own folder, so Dispose removes it.
    string path = Path.Combine(data, name);
    File.WriteAllBytes(path, bytes);
    return path;
  }
}
