// Stand-in for the platform's embedded web browser control and its engine: a real WPF control
// with plain bodies (it shows nothing and runs no script), and a debouncer. Not the platform's code.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Lantedor.Windows.Controls.WebBrowsers
{
    /// <summary>Runs the action once the triggers have stopped for the delay.</summary>
    public sealed class Debouncer
    {
        private readonly Timer m_timer;
        private readonly int m_delayMilliseconds;

        public Debouncer(bool runInBackground, Action action, int delayMilliseconds, int maximumDelayMilliseconds)
        {
            m_delayMilliseconds = delayMilliseconds;
            m_timer = new Timer(_ => action(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Trigger() => m_timer.Change(m_delayMilliseconds, Timeout.Infinite);
    }
}

namespace Lantedor.Windows.Controls.WebBrowsers.Chrome
{
    public sealed class WebBrowserEngineSettings
    {
        public static WebBrowserEngineSettings GetIncognitoModeSettings(string cachePath) => new();
    }

    public static class WebBrowserEngine
    {
        public static void Initialize(WebBrowserEngineSettings settings)
        {
        }
    }

    public sealed class JavascriptResponse
    {
        public object Result { get; init; }
    }

    public class ChromeWebBrowser : ContentControl
    {
        public event EventHandler BrowserInitialized;
        public event EventHandler FrameLoadEnd;

        public bool IsBrowserInitialized { get; private set; }
        public string Address { get; private set; }

        public void ClearRequestHandler()
        {
        }

        public void JavascriptObjectRepositoryRegister(string name, object instance)
        {
        }

        public void Load(string address)
        {
            // Here FrameLoadEnd is raised at once, on the calling thread, before Load returns. A
            // real browser raises it only after the page has loaded.
            Address = address;
            FrameLoadEnd?.Invoke(this, EventArgs.Empty);
        }

        public void LoadHtml(string html, string baseUrl) => Load(baseUrl);

        public void Reload(bool ignoreCache = false) => Load(Address);

        public Task<JavascriptResponse> EvaluateScriptAsync(string script) => Task.FromResult(new JavascriptResponse());

        public void ShowDevTools()
        {
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            IsBrowserInitialized = true;
            BrowserInitialized?.Invoke(this, e);
        }
    }
}
