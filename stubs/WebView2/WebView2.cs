/*
 * Stand-in for the Edge WebView2 browser control, which this machine lacks and whose real WinForms
 * control cannot run under Mono. It holds only what src/SitebookHost.cs calls, under the real names.
 * Every navigation raises NavigationStarting first; one that goes ahead fetches the page over HTTP
 * and shows its text. Script cannot run here, so ExecuteScriptAsync writes it to standard output.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control {
    private readonly Label page = new Label { Dock = DockStyle.Fill };
    private Uri source;

    public WebView2() {
      Controls.Add(page);
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Uri Source {
      get { return source; }
      set { CoreWebView2?.Navigate(value.AbsoluteUri); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }

    internal async void Load(Uri address) {
      source = address;
      page.Text = "";
      if (address.AbsoluteUri == "about:blank") {
        return;
      }
      try {
        using (WebClient client = new WebClient()) {
          page.Text = await client.DownloadStringTaskAsync(address);
        }
      } catch (Exception error) {
        page.Text = address + "\r\n" + error.Message;
      }
    }
  }
}

namespace Microsoft.Web.WebView2.Core {
  using Microsoft.Web.WebView2.WinForms;

  public class CoreWebView2Environment {
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2EnvironmentOptions {
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) {
    }
  }

  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) {
      Uri = uri;
    }

    public string Uri { get; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) {
      Uri = uri;
    }

    public string Uri { get; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2 {
    private readonly WebView2 view;

    internal CoreWebView2(WebView2 view) {
      this.view = view;
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    // Raised by a page's popups in the real browser; nothing here runs a page's script.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

    public void Navigate(string uri) {
      var starting = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, starting);
      if (!starting.Cancel) {
        view.Load(new Uri(uri));
      }
    }

    public Task<string> ExecuteScriptAsync(string script) {
      Console.WriteLine("script: " + script);
      return Task.FromResult("null");
    }
  }
}
