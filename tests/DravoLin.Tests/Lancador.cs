using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DesktopShell;
using Launcher;
using Microsoft.Web.WebView2.Core;
using Stubs;

namespace DravoLin.Tests;

/// <summary>
/// One launcher world for the tests: its folders in a temporary place, the server stand-in on
/// 127.0.0.1, a Windows Forms thread, and the page played through the WebView2 stand-in (lines in,
/// JSON lines out), as a person plays it from the terminal.
/// </summary>
public sealed class Lancador : IDisposable
{
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "dravolin-testes-" + Guid.NewGuid().ToString("N"));
    private static readonly Saida saida = new();
    private Control controle = null!;
    private int proximoId;

    static Lancador()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "roaming"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Raiz, "local"));
        Console.SetOut(saida);
    }

    public Lancador()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int porta = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string pasta = AppDomain.CurrentDomain.BaseDirectory;
        Servidor = new ServidorFalso(porta, Path.Combine(pasta, "contas.json"), Path.Combine(pasta, "dd1.exe"));
        Servidor.Start();
        var pronto = new ManualResetEventSlim();
        // Every control, the Windows Forms context's own included, is made on the window thread.
        new Thread(() =>
        {
            // As Program.Main does: an exception on the window thread is logged, not fatal.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Log.LogError("ui", e.Exception);
            controle = new Control();
            _ = controle.Handle;
            pronto.Set();
            Application.Run();
        }) { IsBackground = true }.Start();
        pronto.Wait();
    }

    public ServidorFalso Servidor { get; }

    public string[] Argumentos => ["bk1=" + Servidor.Base, "bm3=" + Servidor.Base + "dados/"];

    /// <summary>Runs on the window thread with its own context, as its message loop would.</summary>
    public T NaUi<T>(Func<T> f)
    {
        using var semFluxo = ExecutionContext.SuppressFlow();
        return (T)controle.Invoke(f);
    }

    public void NaUi(Action f) => NaUi(() => { f(); return 0; });

    /// <summary>The main window as the splash builds it, its data fetched, shown, and the page ready.</summary>
    internal MainForm Abrir(params string[] extras)
    {
        // A game left by an earlier test would make the next start from its folder a helper run.
        System.Diagnostics.Process.Start("pkill", "-f dd1.exe").WaitForExit();
        var opcoes = LaunchOptions.Parse([.. Argumentos, .. extras]);
        var info = new AppInfo(opcoes.Offline ? null : opcoes.FallbackUrl, opcoes.Folder);
        info.AtualizarAsync(new Progress<DownloadProgress>(), CancellationToken.None).Wait();
        var janela = NaUi(() =>
        {
            var ambiente = CoreWebView2Environment.CreateAsync(null, AppPaths.PastaWebView, null).Result;
            var f = new MainForm(opcoes, ambiente, UserSettings.Load(), AccountStore.Load(), new UpdateService(opcoes.FallbackUrl), info);
            f.CreateControl();
            _ = f.Handle;
            _ = f.InitializeWebViewAsync();
            f.ShowInitialWindow();
            return f;
        });
        Pedir("gz3");
        return janela;
    }

    internal void Fechar(MainForm janela) => NaUi(() =>
    {
        Sessoes(janela).CloseAll();
        // In the program closing this window ends the process; here its timers must stop with it.
        foreach (var nome in new[] { "timerAtraso", "timerAreas", "timerVigia" })
            Campo<System.Windows.Forms.Timer?>(janela, nome)?.Stop();
        janela.Dispose();
    });

    internal static SessionManager Sessoes(MainForm janela) => Campo<SessionManager>(janela, "sessoes");

    /// <summary>A private field of the main window, read as its tests need it.</summary>
    internal static T Campo<T>(MainForm janela, string nome)
        => (T)typeof(MainForm).GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(janela)!;

    /// <summary>Sends a page message and returns the reply with its id.</summary>
    public JsonNode Pedir(string comando, object? dados = null, int segundos = 30)
    {
        int id = Interlocked.Increment(ref proximoId);
        int marca = saida.Marca;
        Mandar(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?> { ["gq1"] = id, ["cc1"] = comando, ["gr3"] = dados }));
        return Esperar(marca, j => (string?)j["tipo"] == "fj3" && (int?)j["id"] == id, segundos);
    }

    public static void Mandar(string linha) => CoreWebView2.Receber(linha);

    public static int Marca => saida.Marca;

    /// <summary>The first event of that name printed after the mark that meets the condition.</summary>
    public static JsonNode Evento(int marca, string evento, Func<JsonNode?, bool>? condicao = null, int segundos = 30)
        => Esperar(marca, j => (string?)j["tipo"] == "fi1" && (string?)j["evento"] == evento && (condicao?.Invoke(j["dados"]) ?? true), segundos)["dados"]!;

    public static JsonNode Esperar(int marca, Func<JsonObject, bool> condicao, int segundos = 30)
        => saida.Esperar(marca, l => l.StartsWith("{") && JsonNode.Parse(l) is JsonObject j && condicao(j), segundos) is { } linha
            ? JsonNode.Parse(linha)!
            : throw new TimeoutException("sem resposta");

    public static string? Linha(int marca, Func<string, bool> condicao, int segundos = 30) => saida.Esperar(marca, condicao, segundos);

    public static void Ate(Func<bool> condicao, int segundos = 30)
    {
        var limite = DateTime.Now.AddSeconds(segundos);
        while (!condicao())
        {
            if (DateTime.Now > limite) throw new TimeoutException("condição não chegou");
            Thread.Sleep(100);
        }
    }

    public void Dispose() => Servidor.Dispose();

    /// <summary>Standard output as lines, waited on.</summary>
    private sealed class Saida : TextWriter
    {
        private readonly List<string> linhas = [];
        private readonly System.Text.StringBuilder atual = new();

        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        public int Marca { get { lock (linhas) return linhas.Count; } }

        public override void Write(char c)
        {
            lock (linhas)
            {
                if (c == '\n') { linhas.Add(atual.ToString().TrimEnd('\r')); atual.Clear(); Monitor.PulseAll(linhas); }
                else atual.Append(c);
            }
        }

        public override void WriteLine(string? s) { lock (linhas) { foreach (char c in s + "\n") Write(c); } }

        public string? Esperar(int marca, Func<string, bool> condicao, int segundos)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            lock (linhas)
            {
                for (int i = marca; ; )
                {
                    for (; i < linhas.Count; i++)
                        try { if (condicao(linhas[i])) return linhas[i]; } catch (System.Text.Json.JsonException) { }
                    var falta = limite - DateTime.Now;
                    if (falta <= TimeSpan.Zero) return null;
                    Monitor.Wait(linhas, falta);
                }
            }
        }
    }
}

[CollectionDefinition("lancador")]
public sealed class ColecaoLancador : ICollectionFixture<Lancador>;
