/*
 * Runs application startup behind a borderless splash window whose WebView2 page shows the
 * progress. InicializarAsync starts an integrity scan, an optional update check, an app data
 * refresh and an account load in parallel, then prepares the WebView2 runtime, pre-builds the
 * MainForm, and reports each stage to the page through Status and Enviar. JsBridge handles the
 * page's replies: the ready signal, answers to PerguntarAsync questions, minimize and close. Those
 * replies are passed back through two TaskCompletionSource fields. When startup ends, the MainForm
 * is shown and handed to Concluida subscribers, and the splash fades out and closes. Closing
 * cancels _cancelamento, which stops the pending downloads.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using DesktopShell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using bd = App.Resources.StringTable;

namespace Launcher;

internal sealed class UpdateSplashForm : Form
{
    private readonly LaunchOptions _opcoes;
    private readonly WebView2 _web;
    /// <summary>
    /// Completed by JsBridge when the page says it is ready. Its continuations run asynchronously,
    /// so they never run inside the WebView message handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _prontaParaMostrar = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Non-null only while PerguntarAsync waits for an answer. JsBridge completes it from the
    /// page's reply.
    /// </summary>
    private TaskCompletionSource<string?>? _resposta;
    /// <summary>
    /// Created in PrepararRuntimeAsync and also passed to MainForm, so both windows share one
    /// WebView2 environment and user data folder.
    /// </summary>
    private CoreWebView2Environment? _ambiente;
    /// <summary>
    /// Cancelled in OnFormClosed. This stops the data download and the update download, and it ends
    /// the update-check timeout early.
    /// </summary>
    private readonly CancellationTokenSource _cancelamento = new();
    private readonly Image? _logo;
    /// <summary>
    /// Pause after each integrity checklist item is sent, so the page can animate the items one by
    /// one.
    /// </summary>
    private const int AtrasoItemMs = 160;
    private const int AtrasoSucessoMs = 650;
    private const int VerificacaoMinimaMs = 400;

    public event Action<MainForm>? Concluida;

    public UpdateSplashForm(LaunchOptions opcoes)
    {
        _opcoes = opcoes;
        Text = bd.bW();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(10, 15, 31);
        ShowInTaskbar = true;
        try
        {
            // The 256 px icon is tried first. If that gives null, the associated icon is used. If
            // both throw, the form keeps the default icon.
            Icon = Icon.ExtractIcon(Application.ExecutablePath, 0, 256)
                ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { /* ícone padrão */ }
        ClientSize = new Size(460, 300);
        DoubleBuffered = true;

        _web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(10, 15, 31),
            Visible = false,
        };
        Controls.Add(_web);

        try
        {
            // The image is copied into a new Bitmap, so the file stream and the source image can
            // be disposed. The file is not left locked.
            string caminhoLogo = Path.Combine(AppPaths.PastaUi, bd.bw(), bd.bX());
            if (File.Exists(caminhoLogo))
                using (FileStream fs = File.OpenRead(caminhoLogo))
                using (Image imagem = Image.FromStream(fs))
                    _logo = new Bitmap(imagem);
        }
        catch { /* logo opcional */ }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Drawing scales with the monitor DPI. At 144 DPI the scale is 1.5, so the header gradient
        // is 312 px tall and the logo is 144 px tall.
        double escala = DeviceDpi / 96.0;
        Rectangle cabecalho = new(0, 0, ClientSize.Width, (int)(208 * escala));
        using (LinearGradientBrush fundo = new(
            cabecalho, Color.FromArgb(22, 34, 74), Color.FromArgb(10, 15, 31), 90f))
            g.FillRectangle(fundo, cabecalho);
        using (SolidBrush preenchimento = new(Color.FromArgb(11, 16, 36)))
            g.FillRectangle(preenchimento, 0, cabecalho.Bottom,
                ClientSize.Width, ClientSize.Height - cabecalho.Bottom);

        if (_logo != null)
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            int altura = (int)(96 * escala);
            // The width keeps the logo's aspect ratio. For a 200×100 logo at 144 px tall, the
            // width is 288, centered horizontally.
            int largura = _logo.Width * altura / _logo.Height;
            g.DrawImage(_logo, (ClientSize.Width - largura) / 2, (int)(30 * escala), largura, altura);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _logo?.Dispose();
        base.Dispose(disposing);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            // With FormBorderStyle.None, these styles let the window be minimized and restored
            // from the taskbar.
            cp.Style |= 0x00020000 | 0x00080000; // WS_MINIMIZEBOX, WS_SYSMENU
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Bounds estáveis em pixels.
        double escala = DeviceDpi / 96.0;
        // The window is centered on the working area of the screen under the cursor. At scale 1.5
        // its size is 690×450 px.
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size tam = new((int)Math.Round(460 * escala), (int)Math.Round(300 * escala));
        Bounds = new Rectangle(
            area.Left + (area.Width - tam.Width) / 2,
            area.Top + (area.Height - tam.Height) / 2,
            tam.Width, tam.Height);
        NativeMethods.DisableRoundedCorners(Handle);
    }

    /// <summary>
    /// This is async void, so every startup failure must be caught here. Otherwise an exception
    /// would escape the message loop. On failure, the error is logged and shown, and the splash
    /// closes.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            await InicializarAsync();
        }
        catch (Exception ex)
        {
            Log.LogError(bd.eF(), ex);
            MessageBox.Show(this, bd.ef() + ex.Message, bd.bW(),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    public void RestoreAndActivate()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cancelamento.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Returns false only when the WebView2 runtime is missing. In that case a message is shown and
    /// a shell target from the string table is opened. Other exceptions propagate to OnShown.
    /// </summary>
    private async Task<bool> PrepararRuntimeAsync()
    {
        try
        {
            CoreWebView2EnvironmentOptions opcoes = new()
            {
                Language = bd.BF(),
            };
            string argumentos = bd.ea();
            // A positive Port appends extra browser arguments with that port and logs a warning.
            // The same condition enables DevTools below.
            if (_opcoes.Port > 0)
            {
                argumentos += $"{bd.eB()}{_opcoes.Port}{bd.eb()}";
                Log.LogWarning($"{bd.eC()}{_opcoes.Port}{bd.ec()}");
            }
            opcoes.AdditionalBrowserArguments = argumentos;
            _ambiente = await CoreWebView2Environment.CreateAsync(
                null, AppPaths.PastaWebView, opcoes);
            await _web.EnsureCoreWebView2Async(_ambiente);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Log.LogError(bd.eD(), null);
            MessageBox.Show(
                this,
                bd.ed(),
                bd.bW(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Process.Start(new ProcessStartInfo(bd.eE()) { UseShellExecute = true });
            return false;
        }

        CoreWebView2 core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = _opcoes.Port > 0;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Setting this may throw. The failure is ignored and the page works without non-client
        // regions.
        try
        {
            core.Settings.IsNonClientRegionSupportEnabled = true;
        }
        catch
        {
        }
        EmbeddedAssetLoader.RegisterResourceHandler(core, _ambiente);
        // Any navigation whose URI lacks the table prefix is cancelled. This keeps the view on the
        // pages served by the embedded asset handler.
        core.NavigationStarting += (_, args) =>
        {
            if (!args.Uri.StartsWith(bd.Ey(), StringComparison.OrdinalIgnoreCase))
                args.Cancel = true;
        };
        core.WebMessageReceived += JsBridge;
        core.Navigate(
            bd.ee() + Uri.EscapeDataString(AppPaths.VersaoTexto));
        return true;
    }

    /// <summary>
    /// Does nothing before the runtime is ready or after disposal, so progress calls made earlier
    /// are dropped. The estado default marks an ordinary running step.
    /// </summary>
    private void Status(string mensagem, double progresso, string estado = "andando", string? versao = null)
    {
        if (_web.CoreWebView2 == null || IsDisposed) return;
        string json = JsonSerializer.Serialize(new
        {
            tipo = bd.bx(),
            mensagem,
            progresso,
            estado,
            versao,
        });
        _web.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// mensagem must serialize to a JSON object, or AsObject throws. One extra property is then
    /// added from the string table before posting.
    /// </summary>
    private void Enviar(object mensagem)
    {
        if (_web.CoreWebView2 == null || IsDisposed) return;
        System.Text.Json.Nodes.JsonObject carga =
            JsonSerializer.SerializeToNode(mensagem)!.AsObject();
        carga[bd.bY()] = bd.by();
        _web.CoreWebView2.PostWebMessageAsJson(carga.ToJsonString());
    }

    /// <summary>
    /// _resposta is set before the prompt is posted, so an answer that arrives quickly is not lost.
    /// Only one question can be pending at a time.
    /// </summary>
    private async Task<string?> PerguntarAsync(string prompt, string? detalhes, double progresso)
    {
        _resposta = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Status(prompt, progresso, bd.eG(), detalhes);
        string? r = await _resposta.Task;
        _resposta = null;
        return r;
    }

    /// <summary>
    /// Waits for both the task and the delay. A fast task still takes at least the given time, and
    /// a failure of tarefa is rethrown.
    /// </summary>
    private static async Task AguardarComMinimoAsync(Task tarefa, int milissegundos)
    {
        await Task.WhenAll(tarefa, Task.Delay(milissegundos));
    }

    private async Task InicializarAsync()
    {
        Stopwatch relogio = Stopwatch.StartNew();
        UserSettings configuracao = UserSettings.Load();
        UpdateService atualizador = new(_opcoes.FallbackUrl);
        string? erroIntegridade = null;

        // Runs on the thread pool. erroIntegridade is written there and read only after this task
        // has been awaited.
        Task tarefaVerificacao = Task.Run(() =>
        {
            erroIntegridade = IntegrityChecker.ScanProcesses();
            IntegrityChecker.LoadChangedFiles();
        });

        // Automatic update runs only when Offline is unset, the setting is on and
        // atualizador.Instalado is true.
        bool atualizacaoAutomatica = !_opcoes.Offline && configuracao.AtualizacaoAutomatica && atualizador.Instalado;
        // When automatic update is off, a completed false task stands in, so the later await needs
        // no special case.
        Task<bool> tarefaAtualizacao = atualizacaoAutomatica ? VerificarAtualizacaoAsync(atualizador) : Task.FromResult(false);

        // Offline mode passes a null address, so the data refresh gets no fallback URL.
        string? endereco = _opcoes.Offline ? null : _opcoes.FallbackUrl;
        AppInfo informacoes = new(endereco, _opcoes.Folder);
        ProgressReporter progressoDownload = new();
        // The data refresh starts before the runtime is ready. Its progress reports are buffered
        // by ProgressReporter until a handler is attached.
        Task<string> tarefaDados = informacoes.AtualizarAsync(progressoDownload, _cancelamento.Token);
        Task<AccountStore> tarefaContas = Task.Run(AccountStore.Load);

        if (!await PrepararRuntimeAsync())
        {
            Close();
            return;
        }

        // MainForm is built early so its WebView can initialize during the checks. Creating the
        // handle here forces its window to exist. If construction fails, principal stays null and
        // the form is rebuilt after the data loads.
        MainForm? principal = null;
        Task prontaWebView = Task.CompletedTask;
        try
        {
            AccountStore contas = await tarefaContas;
            principal = new MainForm(_opcoes, _ambiente!, configuracao, contas, atualizador, informacoes);
            principal.CreateControl();
            _ = principal.Handle;
            prontaWebView = principal.InitializeWebViewAsync();
        }
        catch (Exception ex)
        {
            Log.LogError(bd.eg(), ex);
            principal = null;
        }

        // A WebView só aparece depois do sinal de pronto da página;
        // o tempo-limite evita uma espera infinita.
        await Task.WhenAny(_prontaParaMostrar.Task, Task.Delay(4000));
        // The view is shown once the page signals ready, or after 4 s at most.
        _web.Visible = true;
        Log.LogInfo($"{bd.eH()}{relogio.ElapsedMilliseconds}{bd.W()}");
        Status(bd.eh(), 12);
        Enviar(new { tipo = bd.eI() });

        await AguardarComMinimoAsync(tarefaVerificacao, VerificacaoMinimaMs);
        List<string>? alterados = IntegrityChecker.ArquivosAlterados;
        bool arquivosIntactos = !(alterados != null && alterados.Count > 0);
        (string rotulo, bool ok, string det)[] itens = new[]
        {
            (bd.ei(), erroIntegridade == null, erroIntegridade == null ? bd.eJ() : erroIntegridade),
            (bd.ej(), true, bd.eK()),
            (bd.ek(), true, bd.eK()),
            (bd.eL(), true, bd.eK()),
            (bd.Cu(), arquivosIntactos, arquivosIntactos ? bd.eM() : bd.el()),
        };
        // Each of the five items moves progress by 3. The values are 15, 18, 21, 24 and 27.
        for (int i = 0; i < itens.Length; i++)
        {
            Enviar(new { item = itens[i].rotulo, estado = itens[i].ok ? bd.eN() : bd.em(), detalhe = itens[i].det });
            Status(bd.eh(), 12 + (i + 1) * 3);
            await Task.Delay(AtrasoItemMs);
        }

        bool tudoOk = erroIntegridade == null & arquivosIntactos;
        Enviar(new { tipo = bd.en(), ok = tudoOk });
        await Task.Delay(tudoOk ? AtrasoSucessoMs : 600);

        // A process-scan error takes precedence over changed files. Either one shows a 2.2 s
        // warning, but startup continues.
        if (erroIntegridade != null)
        {
            Status(bd.eO() + erroIntegridade, 22, bd.em(), bd.eo());
            await Task.Delay(2200);
        }
        else
        {
            alterados = IntegrityChecker.ArquivosAlterados;
            if (alterados != null && alterados.Count > 0)
            {
                Status(bd.eP(), 22, bd.em(), bd.ep());
                await Task.Delay(2200);
            }
        }

        Enviar(new { tipo = bd.CF(), ok = tudoOk });
        Status(bd.eQ(), 30);
        Log.LogInfo($"{bd.eq()}{relogio.ElapsedMilliseconds}{bd.W()}");

        // A prepared update is downloaded and applied instead of launching. The download maps
        // 0–100 % onto 32–42. If the download or apply throws, the error is logged and normal
        // startup continues.
        if (await tarefaAtualizacao)
        {
            try
            {
                Status(bd.eR() + atualizador.VersaoNova + bd.er(), 32);
                // The callback may run off the UI thread, so Status is marshalled with
                // BeginInvoke.
                await atualizador.DownloadUpdateAsync(
                    porcentagem => BeginInvoke(new Action(() =>
                        Status($"{bd.EZ()}{porcentagem}{bd.Ez()}", 32 + porcentagem * 0.1,
                            bd.eA(), atualizador.VersaoNova))),
                    _cancelamento.Token);
                Status(bd.eS(), 44);
                await Task.Delay(700);
                atualizador.ApplyUpdate();
                return;
            }
            catch (Exception erro)
            {
                Log.LogWarning(bd.es() + erro.Message);
            }
        }

        // Maps the download fraction onto 46–72. It is skipped once the form is disposed or has no
        // handle, because BeginInvoke would fail.
        Action<DownloadProgress> reportarDownload = p =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
                Status(TextoDoProgresso(p), 46 + p.Fracao * 26,
                    bd.eA(), FormatarRastreador(p))));
        };
        progressoDownload.onReport = reportarDownload;
        // Replays the last report received before the handler was attached, unless the download
        // has already finished.
        DownloadProgress? ultimo = progressoDownload.lastProgress;
        if (ultimo.HasValue && !tarefaDados.IsCompleted)
            reportarDownload(ultimo.Value);

        // The first pass awaits the download started earlier, and each retry starts a new one.
        // Cancellation from closing the form ends startup silently. Any other error asks the user,
        // and any answer except the table's retry value closes the splash.
        bool primeiraTentativa = true;
        while (true)
        {
            try
            {
                if (!primeiraTentativa)
                    tarefaDados = informacoes.AtualizarAsync(progressoDownload, _cancelamento.Token);
                primeiraTentativa = false;
                await AguardarComMinimoAsync(tarefaDados, 200);
                Log.LogInfo($"{bd.eT()}{informacoes.Versao}{bd.X()}{informacoes.Origem}{bd.et()}{informacoes.Pasta}");
                break;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.LogError(bd.eU(), ex);
                // A SessionException message is shown as is. Other errors get a generic prompt.
                string prompt = ex is SessionException
                    ? ex.Message
                    : bd.eu();
                string? resposta = await PerguntarAsync(prompt, null, 46);
                if (resposta != bd.cZ())
                {
                    Close();
                    return;
                }
                Status(bd.eQ(), 46);
            }
        }

        // Detaches the handler so late reports do not overwrite the final statuses.
        progressoDownload.onReport = null;
        Status(bd.eV(), 78);
        AccountStore contasCarregadas = await tarefaContas;
        await Task.Delay(120);

        Status(bd.ev(), 92);
        if (principal == null)
        {
            principal = new MainForm(_opcoes, _ambiente!, configuracao, contasCarregadas, atualizador, informacoes);
            principal.CreateControl();
            _ = principal.Handle;
            prontaWebView = principal.InitializeWebViewAsync();
        }
        // Waits up to 15 s for the MainForm WebView and its own ready signal. After that, the form
        // is shown anyway.
        await Task.WhenAny(
            Task.WhenAll(prontaWebView, principal.Pronta.Task),
            Task.Delay(15000));
        principal.SendVersionInfo();
        Status(bd.eW(), 100, bd.eN());
        await Task.Delay(300);
        Log.LogInfo($"{bd.ew()}{relogio.ElapsedMilliseconds}{bd.W()}");

        principal.ShowInitialWindow();
        Concluida?.Invoke(principal);

        // Fade-out da janela antes de fechar.
        const double passo = 0.2;
        // Opacity drops by 0.2 with a 16 ms pause at each step, then the form hides and closes.
        for (double o = 1.0; o > 0; o -= passo)
        {
            Opacity = o;
            await Task.Delay(16);
        }
        Hide();
        Close();
    }

    /// <summary>
    /// Dispatches page messages by a type field. A malformed JSON message or an unknown type is
    /// ignored.
    /// </summary>
    private void JsBridge(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            System.Text.Json.Nodes.JsonNode? dados =
                System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson);
            string? tipo = (string?)dados?[bd.Cc()];
            if (tipo == bd.CD())
            {
                _prontaParaMostrar.TrySetResult(true);
            }
            else if (tipo == bd.Cd())
            {
                _resposta?.TrySetResult((string?)dados?[bd.CE()]);
            }
            else if (tipo == bd.Ce())
            {
                WindowState = FormWindowState.Minimized;
            }
            else if (tipo == bd.CF())
            {
                // Answer continuations run asynchronously, so _resposta is still set at the next
                // check. A pending question is answered instead of closing the form.
                _resposta?.TrySetResult(bd.Cf());
                if (_resposta == null) Close();
            }
        }
        catch { /* mensagens desconhecidas são ignoradas */ }
    }

    /// <summary>
    /// Gives update preparation 12 s. If the delay finishes first, or is cancelled because the form
    /// closed, the result is false. The preparation task keeps running unobserved, and errors it
    /// throws before the wait are logged and treated as no update.
    /// </summary>
    private async Task<bool> VerificarAtualizacaoAsync(UpdateService atualizador)
    {
        try
        {
            Task<bool> primeira = atualizador.TryPrepareUpdateAsync();
            Task conclusao = await Task.WhenAny(primeira, Task.Delay(12000, _cancelamento.Token));
            return ReferenceEquals(conclusao, primeira) && await primeira;
        }
        catch (Exception erro)
        {
            Log.LogWarning(bd.es() + erro.Message);
            return false;
        }
    }

    private static string TextoDoProgresso(DownloadProgress p)
    {
        return p.Texto;
    }

    /// <summary>
    /// Returns null unless a total is known and the text starts with the table prefix. Sizes are
    /// shown in MiB. Speeds below 1 MiB/s are shown in KiB, so 512000 B/s becomes 500.
    /// </summary>
    private static string? FormatarRastreador(DownloadProgress p)
    {
        if (p.Total <= 0 || !p.Texto.StartsWith(bd.bZ(), StringComparison.Ordinal)) return null;
        System.Globalization.CultureInfo cultura = System.Globalization.CultureInfo.GetCultureInfo(bd.BF());
        string baixados = (p.Baixados / 1048576.0).ToString(bd.bz(), cultura);
        string total = (p.Total / 1048576.0).ToString(bd.bz(), cultura);
        string velocidade = p.BytesPorSegundo <= 0 ? bd.y()
            : bd.CA() + (p.BytesPorSegundo < 1048576 ? (p.BytesPorSegundo / 1024.0).ToString(bd.Bm(), cultura) + bd.Ca()
                : (p.BytesPorSegundo / 1048576.0).ToString(bd.bz(), cultura) + bd.CB());
        return $"{baixados}{bd.Cb()}{total}{bd.CC()}{velocidade}";
    }

    /// <summary>
    /// Report may be called from the download's thread, so onReport is volatile. lastProgress keeps
    /// the latest value so it can be replayed when a handler attaches late.
    /// </summary>
    private sealed class ProgressReporter : IProgress<DownloadProgress>
    {
        public volatile Action<DownloadProgress>? onReport;
        public DownloadProgress? lastProgress;

        public void Report(DownloadProgress value)
        {
            lastProgress = value;
            onReport?.Invoke(value);
        }
    }
}
