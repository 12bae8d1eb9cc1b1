// A plain stand-in for the WebView2 runtime (a browser that is not here), compiled instead of the
// package in builds off Windows, with only the members the launcher calls. It plays the browser's
// part plainly: Navigate raises NavigationStarting, then asks the WebResourceRequested handler for
// the address and prints "<status> <address>"; PostWebMessageAsJson prints the JSON, one line each;
// each line read from standard input is a page message, raised as WebMessageReceived on the
// WebView of the window that is showing (Receber does the same for tests).
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    internal class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        public double ZoomFactor { get; set; } = 1;

        public CoreWebView2? CoreWebView2 { get; private set; }

        // A press on the page belongs to the browser's own process on Windows, so the launcher
        // holds no pointer grab from it; Mono's window gives its grab back at once.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Capture = false;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? ambiente)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    internal sealed class WebView2RuntimeNotFoundException : Exception { }

    internal enum CoreWebView2WebResourceContext { All }

    internal enum CoreWebView2PermissionState { Default, Allow, Deny }

    internal enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    internal sealed class CoreWebView2EnvironmentOptions
    {
        public string? Language { get; set; }
        public string? AdditionalBrowserArguments { get; set; }
    }

    internal sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? pastaNavegador, string? pastaDados, CoreWebView2EnvironmentOptions? opcoes)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? conteudo, int status, string motivo, string cabecalhos)
            => new() { Content = conteudo, StatusCode = status, ReasonPhrase = motivo, Headers = cabecalhos };
    }

    internal sealed class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }

    internal sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; init; } = "";
    }

    internal sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; init; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    internal sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Cancel { get; set; }
    }

    internal sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; init; } = "";
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Handled { get; set; }
    }

    internal sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    internal sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; init; }
    }

    internal sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    internal sealed class CoreWebView2
    {
        private static readonly List<CoreWebView2> Vivas = [];
        private static readonly object Trava = new();
        private static Thread? leitor;

        private readonly WebView2 controle;
        private readonly List<string> filtros = [];
        private string endereco = "";

        public CoreWebView2(WebView2 controle)
        {
            this.controle = controle;
            lock (Trava)
            {
                Vivas.Add(this);
                if (leitor == null)
                {
                    leitor = new Thread(LerEntrada) { IsBackground = true, Name = "WebView2-entrada" };
                    leitor.Start();
                }
            }
        }

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        public void AddWebResourceRequestedFilter(string filtro, CoreWebView2WebResourceContext contexto) => filtros.Add(filtro);

        public void Navigate(string uri)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) return;
            endereco = uri;
            var pedido = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = uri } };
            // The address goes to the handler only when it matches a filter ("*" ends a prefix).
            if (filtros.Any(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : f == uri))
                WebResourceRequested?.Invoke(this, pedido);
            Escrever($"{pedido.Response?.StatusCode.ToString() ?? "-"} {uri}");
        }

        public void Reload() => Navigate(endereco);

        public void PostWebMessageAsJson(string json)
        {
            // A page whose WebView is gone hears nothing.
            if (!controle.IsDisposed) Escrever(json);
        }

        /// <summary>A message from the page, raised on the WebView of the window that is showing.</summary>
        internal static void Receber(string linha)
        {
            CoreWebView2? alvo;
            lock (Trava)
            {
                Vivas.RemoveAll(v => v.controle.IsDisposed);
                // The newest WebView whose window shows wins; with none showing, the newest one alive.
                alvo = Vivas.LastOrDefault(v => v.controle.FindForm()?.Visible == true) ?? Vivas.LastOrDefault();
            }
            if (alvo == null || !alvo.controle.IsHandleCreated) return;
            // Raised from the window's own message loop, as the browser does: the caller's context does not flow.
            using var semFluxo = ExecutionContext.SuppressFlow();
            alvo.controle.BeginInvoke(new Action(() =>
                alvo.WebMessageReceived?.Invoke(alvo, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = linha })));
        }

        private static void LerEntrada()
        {
            string? linha;
            while ((linha = Console.In.ReadLine()) != null)
                if (linha.Trim().Length > 0) Receber(linha);
        }

        private static void Escrever(string linha)
        {
            lock (Trava) { Console.Out.WriteLine(linha); Console.Out.Flush(); }
        }
    }
}
