/*
 * Hosts a borderless main window whose interface is an HTML page in a WebView2 control, with each
 * game session drawn in a panel stacked over that page. The page and the form talk through JSON
 * web messages: ProcessarMensagemAsync parses a request, ExecutarComandoAsync dispatches on its
 * command string, and Responder answers under the request id, while Enviar pushes unsolicited
 * events. Window geometry, DPI and the interface zoom feed one layout path (ReposicionarPalco,
 * AtualizarRegiaoDoPainel, AtualizarRegua) that clips the game panel and tells the page where the
 * game sits. Timers refresh server areas, watch for forbidden processes and debounce focus
 * reporting. The tray icon and the close handling decide whether the app hides or really exits.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using App.Resources;
using Launcher;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopShell;

/// <summary>Janela principal: contas em abas, bandeja e canal de mensagens com a interface no WebView2.</summary>
internal sealed class MainForm : Form, ITabHost
{
    /// <summary>
    /// Bar heights are in 96-DPI points before the interface zoom. TopoPx and StatusPx scale them
    /// by zoom and DPI, so 44 at 125% zoom and 144 DPI gives 44 × 1.25 × 1.5 = 82.5, which
    /// Math.Round's default to-even rounding turns into 82.
    /// </summary>
    public const int TopBarHeight = 44;
    public const int TopBarHeightCompact = 38;
    public const int StatusBarHeight = 26;
    public const int StatusBarHeightCompact = 22;
    public const string LocalHostName = "app.dravolin.local";
    public const int SideReserveSimple = 176;
    public const int MarginPadding = 10;
    public const int RulerHeightReserve = 34;

    /// <summary>
    /// Win32 styles, messages and flags used by CreateParams, WndProc and SetWindowPos.
    /// SIZE_MINIMIZED and SPI_SETWORKAREA are compared against WParam, and WM_LBUTTONDOWN against
    /// the low word of WM_PARENTNOTIFY's WParam.
    /// </summary>
    const int WS_CLIPCHILDREN = 0x02000000;
    const int WS_SYSMENU = 0x00080000;
    const int WS_MINIMIZEBOX = 0x00020000;
    const int CS_DROPSHADOW = 0x00020000;
    const int WM_SIZE = 0x0005;
    const long SIZE_MINIMIZED = 1;
    const int WM_SETTINGCHANGE = 0x001A;
    const long SPI_SETWORKAREA = 0x002F;
    const int WM_GETMINMAXINFO = 0x0024;
    const int WM_DISPLAYCHANGE = 0x007E;
    const int WM_NCLBUTTONDOWN = 0x00A1;
    const int WM_PARENTNOTIFY = 0x0210;
    const long WM_LBUTTONDOWN = 0x0201;
    const int HTCAPTION = 2;
    const uint SWP_NOZORDER = 0x0004;
    const uint SWP_NOACTIVATE = 0x0010;

    readonly LaunchOptions opcoes;
    readonly RemoteClient motor;
    readonly AccountStore contas;
    readonly SessionManager sessoes;
    readonly UpdateService atualizador;
    readonly AppInfo ambiente;
    readonly CoreWebView2Environment ambientePalco;
    readonly WebView2 palco;
    readonly Panel faixaCarregando;
    readonly NotifyIcon bandeja;
    readonly System.Windows.Forms.Timer timerAreas;
    readonly System.Windows.Forms.Timer timerVigia;
    readonly RulerOverlay regua;
    /// <summary>
    /// Server areas from the last successful CarregarAreasAsync load. The whole list is replaced at
    /// once, so a failed load keeps the previous list.
    /// </summary>
    List<Area> areas = [];
    /// <summary>
    /// Id of the selected tab. It starts as the value of StringTable.eI(), called the base tab
    /// value below. TrocarAba and CloseTab also fall back to it, and session-specific actions run
    /// only when abaAtiva differs from it.
    /// </summary>
    string abaAtiva = StringTable.eI();
    /// <summary>
    /// Set by the page's modal command. While true, the game panel stays hidden and automatic
    /// focusing of the game is skipped.
    /// </summary>
    bool modalAberto;
    /// <summary>
    /// Modal bounds in page units as the page sent them, not in screen pixels. AtualizarRegua
    /// scales them by Escala × Zoom. The value is empty when no modal is open or no bounds were
    /// given.
    /// </summary>
    Rectangle areaModal = Rectangle.Empty;
    /// <summary>
    /// Set once a real exit or an update install starts, so OnFormClosing lets the close through
    /// and the process watcher stops acting. Only a failed update download resets it.
    /// </summary>
    bool saindo;
    /// <summary>
    /// True after the page sent its ready command. Events that depend on page state are skipped
    /// until then.
    /// </summary>
    bool paginaPronta;
    /// <summary>
    /// Token source for the running update download. Each new download replaces it, and the cancel
    /// command signals it.
    /// </summary>
    CancellationTokenSource? cancelarDownload;
    /// <summary>
    /// Time the current forbidden-process warning began. It is null when no countdown is running.
    /// </summary>
    DateTime? inicioAlerta;
    /// <summary>
    /// Created lazily by AgendarAtualizacao and reused for every debounce.
    /// </summary>
    System.Windows.Forms.Timer? timerAtraso;
    /// <summary>
    /// Last focus value sent to the page. It is null until the first report, so the first
    /// ReportarFocoPalco call after the page is ready always sends.
    /// </summary>
    bool? focoPalcoReportado;
    /// <summary>
    /// Completed when the page reports ready, or faulted when WebView2 fails to start.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the message
    /// handler that calls TrySetResult.
    /// </summary>
    readonly TaskCompletionSource<bool> prontaSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Last monitor key seen by AplicarPerfilDeExibicaoSeMudou. Setting it to null forces the next
    /// call to recompute the automatic profile.
    /// </summary>
    string? chavePerfilPalco;
    /// <summary>
    /// Set by ShowInitialWindow and reported to the page as janelaMostrada in EstadoInicial.
    /// </summary>
    bool janelaInicialMostrada;
    /// <summary>
    /// Keeps ticks from overlapping in VigiarProcessosAsync. An async Tick handler returns at its
    /// first await, so the timer can fire again before the previous scan ends.
    /// </summary>
    bool vigiaEmCurso;
    /// <summary>
    /// Limits the background account refresh in TrocarAba to once every 20 seconds.
    /// </summary>
    DateTime ultimoEnriquecimento = DateTime.MinValue;
    /// <summary>
    /// JSON of the last layout sent to the page, so an identical layout is not sent again. The
    /// ready command clears it so a reloaded page receives the layout again.
    /// </summary>
    string? ultimoLayoutEnviado;
    /// <summary>
    /// Clip rectangle currently applied to faixaCarregando.Region. Comparing against it means a new
    /// Region is built only when the rectangle changes.
    /// </summary>
    Rectangle regiaoAtual = Rectangle.Empty;

    /// <summary>
    /// A null naming policy keeps the anonymous objects' member names exactly as written, and that
    /// is the casing the page receives.
    /// </summary>
    static readonly JsonSerializerOptions opcoesJson = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Win32 PrintWindow, used by CapturarJogo to draw another process's window into a bitmap's
    /// device context.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    static extern bool PrintWindow(IntPtr janela, IntPtr hdc, uint flags);

    public UserSettings Config { get; private set; }
    public string AbaAtiva => abaAtiva;
    /// <summary>
    /// True only when the form is visible, not minimized, and its handle is the foreground window.
    /// </summary>
    public bool EmFoco => Visible && WindowState != FormWindowState.Minimized && NativeMethods.GetForegroundWindow() == Handle;
    public bool Escondido => !Visible || WindowState == FormWindowState.Minimized;
    public TaskCompletionSource<bool> Pronta => prontaSource;

    /// <summary>Agrupa pedidos de sincronização de fundo e foco num único disparo.</summary>
    void AgendarAtualizacao()
    {
        // Calls made before the constructor assigns sessoes are dropped. Stop followed by Start
        // restarts the 800 ms countdown, so three calls 100 ms apart produce one tick 800 ms after
        // the last call.
        if (sessoes == null) return;
        timerAtraso ??= CriarTimerAtraso();
        timerAtraso.Stop();
        timerAtraso.Start();
    }

    System.Windows.Forms.Timer CriarTimerAtraso()
    {
        // The tick first stops the timer, which makes it one-shot until the next
        // AgendarAtualizacao call.
        var timer = new System.Windows.Forms.Timer { Interval = 800 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            sessoes?.SyncBackgroundState();
            ReportarFocoPalco();
        };
        return timer;
    }

    void ReportarFocoPalco()
    {
        bool foco = EmFoco;
        // Sends only when the focus state changed and the page is ready. A change seen earlier is
        // delivered by the first call after the page becomes ready.
        if (paginaPronta && focoPalcoReportado != foco)
        {
            focoPalcoReportado = foco;
            Enviar(StringTable.eX(), new { foco });
        }
    }

    public MainForm(LaunchOptions opcoes, CoreWebView2Environment ambientePalco, UserSettings config, AccountStore contas,
        UpdateService atualizador, AppInfo ambiente)
    {
        this.opcoes = opcoes;
        this.ambientePalco = ambientePalco;
        this.contas = contas;
        this.atualizador = atualizador;
        this.ambiente = ambiente;
        Config = config;
        motor = new RemoteClient(opcoes.Url);
        Text = StringTable.bW();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(10, 15, 31);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        KeyPreview = false;
        // Takes the 256-pixel icon from the executable and falls back to its associated icon. Any
        // failure leaves the default form icon in place.
        try { Icon = Icon.ExtractIcon(Application.ExecutablePath, 0, 256) ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; }
        catch { /* ícone não é essencial */ }
        // faixaCarregando is added before palco and then brought to front, so it stacks over the
        // WebView. It holds the game host panels and stays hidden until a session is playing.
        palco = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(10, 15, 31) };
        faixaCarregando = new Panel { BackColor = Color.FromArgb(7, 10, 22), Visible = false };
        Controls.Add(faixaCarregando);
        Controls.Add(palco);
        faixaCarregando.BringToFront();
        // The tray icon is hidden while the window is shown. EsconderParaBandeja shows it, and
        // ShowAndActivate hides it again.
        bandeja = new NotifyIcon { Text = StringTable.bW(), Icon = IconeDaBandeja(), Visible = false, ContextMenuStrip = MenuDaBandeja() };
        bandeja.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowAndActivate(); };
        // The game copy manager reads ambiente.Pasta through a delegate, so it sees the folder's
        // value at each use rather than at construction.
        sessoes = new SessionManager(this, motor, new GameCopyManager(() => ambiente.Pasta), opcoes, ambiente);
        // The ruler overlay reads Config through a delegate, so it sees whichever settings object
        // AplicarConfiguracoes last swapped in. It reports its own changes through SalvarSeMudou.
        regua = new RulerOverlay(this, () => Config, SalvarSeMudou);
        // A positive Port is treated as debug mode here and in InitializeWebViewAsync. Only in
        // that mode is an export directory under the temp folder set.
        if (opcoes.Port > 0)
            RulerOverlay.ExportDirectory = Path.Combine(Path.GetTempPath(), StringTable.ex());
        // Every 30 s the areas' online status is refreshed. Because forcar is false, the list
        // itself is reloaded only when it is empty.
        timerAreas = new System.Windows.Forms.Timer { Interval = 30000 };
        timerAreas.Tick += async (_, _) => await CarregarAreasAsync(false);
        timerAreas.Start();
        // The process watcher runs every 20 s. VigiarProcessosAsync shortens this to 5 s while a
        // warning countdown runs.
        timerVigia = new System.Windows.Forms.Timer { Interval = 20000 };
        timerVigia.Tick += async (_, _) => await VigiarProcessosAsync();
        timerVigia.Start();
        // MontarJanela runs last, after the controls exist, so the Size and WindowState it sets
        // lay out faixaCarregando through ReposicionarPalco.
        MontarJanela();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // WS_CLIPCHILDREN stops the form from painting over its child windows. WS_SYSMENU and
            // WS_MINIMIZEBOX give the borderless form a system menu and taskbar minimize, and
            // CS_DROPSHADOW adds the class drop shadow.
            var cp = base.CreateParams;
            cp.Style |= WS_CLIPCHILDREN | WS_SYSMENU | WS_MINIMIZEBOX;
            cp.ClassStyle |= CS_DROPSHADOW;
            return cp;
        }
    }

    /// <summary>Fator de DPI do monitor da janela.</summary>
    double Escala => DeviceDpi / 96.0;

    /// <summary>Zoom da interface, persistido em porcentagem.</summary>
    double Zoom => Config.EscalaInterface / 100.0;

    /// <summary>
    /// Converts 96-DPI points to device pixels without the interface zoom. At 144 DPI, Pixels(760)
    /// is 1140.
    /// </summary>
    int Pixels(double pontosLogicos) => (int)Math.Round(pontosLogicos * Escala);

    /// <summary>Altura da barra superior em pontos de 96 DPI.</summary>
    int TopoLogico => !Config.Compacto ? TopBarHeight : TopBarHeightCompact;

    /// <summary>Faixa de status em pontos de 96 DPI.</summary>
    int StatusLogico => !Config.BarraStatus
        ? 0
        : !Config.Compacto
            ? StatusBarHeight
            : StatusBarHeightCompact;

    int TopoPx => (int)Math.Round(TopoLogico * Zoom * Escala);
    int StatusPx => (int)Math.Round(StatusLogico * Zoom * Escala);

    bool SimplesTabelas => false;
    bool SimplesRegua => false;
    int ReservaLados => SimplesTabelas ? SideReserveSimple + 2 * MarginPadding : 0;
    int ReservaBaixo => SimplesRegua ? RulerHeightReserve : 0;

    /// <summary>Tamanho da janela para a resolução escolhida, com barras e reservas.</summary>
    Size TamanhoDoCorpo()
    {
        // Example: a 1280×720 body at 144 DPI and 100% zoom, with normal bars and the status strip
        // on, gives a width of 1920 and a height of 1080 + 66 + 39 = 1185.
        var (larguraCorpo, alturaCorpo) = Config.GetResolutionSize();
        // The game body is DPI-scaled through Pixels, while the bar heights are added already
        // in physical pixels, so they are not scaled twice.
        return new Size(Pixels(larguraCorpo + 2 * ReservaLados),
            Pixels(alturaCorpo + ReservaBaixo) + TopoPx + StatusPx);
    }

    void AplicarReservas(GameHostPanel host)
    {
        host.ReservaLados = ReservaLados;
        host.ReservaBaixo = ReservaBaixo;
    }

    Rectangle AreaDeTrabalho(Screen? monitor = null)
    {
        // Uses the given monitor, else the form's monitor once the handle exists, else the primary
        // one. A non-empty opcoes.WindowSize replaces the work area's size but keeps its origin,
        // so it also caps window sizing and maximizing.
        var area = (monitor ?? (IsHandleCreated ? Screen.FromHandle(Handle) : Screen.PrimaryScreen)!).WorkingArea;
        return opcoes.WindowSize.IsEmpty
            ? area
            : new Rectangle(area.Location, opcoes.WindowSize);
    }

    /// <summary>Altura física das barras para as configurações dadas.</summary>
    int TopoPxPara(UserSettings configuracoes)
    {
        // Returns the top bar plus status strip height in 96-DPI points, scaled by the given
        // settings' zoom but not by DPI. That matches the DPI-free work area it is compared with.
        // Example: normal bars with status at 125% give (44 + 26) × 1.25 = 87.5, which rounds to
        // even as 88.
        return (int)Math.Round(((configuracoes.Compacto ? TopBarHeightCompact : TopBarHeight)
            + (configuracoes.BarraStatus
                ? configuracoes.Compacto ? StatusBarHeightCompact : StatusBarHeight
                : 0)) * configuracoes.EscalaInterface / 100d);
    }

    /// <summary>Escolhe resolução e escala de conteúdo pelo monitor quando o Palco automático está ligado.</summary>
    bool AplicarPerfilAutomaticoSeNecessario(UserSettings configuracoes)
    {
        // Acts only when both stage mode and its automatic option are on.
        if (!configuracoes.ModoPalco || !configuracoes.PalcoAutomatico) return false;
        var area = AreaDeTrabalho();
        // The work area is divided by Escala to get 96-DPI units. For example, a 2560×1400 area at
        // 160 DPI is passed as 1536×840.
        var (perfil, escala) = LayoutMath.PickResolution(area.Width / Escala, area.Height / Escala,
            TopoPxPara(configuracoes));
        // Returns false when the picked profile is already stored, so callers skip saving and
        // resizing. The passed settings are changed in place, and saving is left to the caller.
        if (perfil == configuracoes.PalcoResolucao && escala == configuracoes.EscalaConteudo) return false;
        Log.LogInfo(StringTable.eY() + area.Width + StringTable.ey() + area.Height + StringTable.eZ() + DeviceDpi
            + StringTable.ez() + perfil + StringTable.FA() + escala + StringTable.Ez());
        configuracoes.PalcoResolucao = perfil;
        configuracoes.EscalaConteudo = escala;
        return true;
    }

    void AplicarPerfilDeExibicaoSeMudou()
    {
        // OnMove calls this on every move. The key built below keeps the profile from being
        // recomputed unless the monitor name, DPI, work area or bounds change.
        if (!Config.ModoPalco || !Config.PalcoAutomatico || !IsHandleCreated || WindowState == FormWindowState.Minimized) return;
        var monitor = Screen.FromHandle(Handle);
        string chave = monitor.DeviceName + StringTable.Fa() + DeviceDpi.ToString() + StringTable.Fa() + monitor.WorkingArea.ToString()
            + StringTable.Fa() + monitor.Bounds.ToString();
        if (chave == chavePerfilPalco) return;
        chavePerfilPalco = chave;
        // Only a real profile change saves settings, updates hosts and window size, and pushes the
        // new settings to a ready page.
        if (!AplicarPerfilAutomaticoSeNecessario(Config)) return;
        Config.Save();
        AtualizarHosts();
        AplicarTamanhoDaJanelaPorPreferencia();
        if (paginaPronta) Enviar(StringTable.FB(), ConfigParaPagina());
    }

    void AtualizarHosts()
    {
        // A null session manager yields an empty list, so the loop does nothing.
        foreach (var sessao in sessoes?.Lista ?? new List<GameSession>())
        {
            if (sessao.Host == null) continue;
            sessao.Host.Preencher = Config.Preencher;
            sessao.Host.Resolucao = ResolucaoDaInterface();
            sessao.Host.Conteudo = Config.Conteudo;
            sessao.Host.PalcoAuto = Config.ModoPalco && Config.PalcoAutomatico;
            AplicarReservas(sessao.Host);
            // Each host is refreshed and its scale synced only after all of its display properties
            // are set.
            sessao.Host.RefreshChild(true);
            sessoes!.SyncScale(sessao);
        }
    }

    void MontarJanela()
    {
        // Minimum size is 760×480 points, converted with the current DPI.
        MinimumSize = new Size(Pixels(760), Pixels(480));
        // The automatic stage profile is chosen before the size is computed, because
        // TamanhoDoCorpo reads the resolution that profile sets.
        if (AplicarPerfilAutomaticoSeNecessario(Config)) Config.Save();
        // Palco automático usa o monitor atual; modo janela restaura a geometria salva pelo usuário.
        var janela = Config.ModoPalco && Config.PalcoAutomatico ? null : Config.Janela;
        // The default position centres the window in the primary screen's work area, with the size
        // clamped to fit.
        var area = AreaDeTrabalho(Screen.PrimaryScreen);
        var tamanho = TamanhoDoCorpo();
        tamanho.Width = Math.Min(tamanho.Width, area.Width);
        tamanho.Height = Math.Min(tamanho.Height, area.Height);
        var posicao = new Point(
            area.Left + (area.Width - tamanho.Width) / 2,
            area.Top + (area.Height - tamanho.Height) / 2);
        if (janela != null && janela.Largura > 0 && janela.Altura > 0)
        {
            // Saved sizes are rescaled from the DPI they were saved at, and a Dpi below 96,
            // including 0, counts as 96. Example: a width of 1500 saved at 144 DPI and restored at
            // 96 becomes 1500 × 96 / 144 = 1000.
            double fator = (double)DeviceDpi / Math.Max(96, janela.Dpi);
            var retangulo = new Rectangle(janela.X, janela.Y, (int)(janela.Largura * fator), (int)(janela.Altura * fator));
            // The saved rectangle is used only if a 30-pixel strip, 10 pixels below its top and
            // inset 40 pixels on each side, touches some screen's work area. A window saved on a
            // monitor that is no longer attached therefore falls back to the centred default.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(new Rectangle(retangulo.X + 40, retangulo.Y + 10, Math.Max(10, retangulo.Width - 80), 30))))
            { tamanho = retangulo.Size; posicao = retangulo.Location; }
        }
        // Clamped again because the restored size may exceed the primary work area.
        tamanho.Width = Math.Min(tamanho.Width, area.Width);
        tamanho.Height = Math.Min(tamanho.Height, area.Height);
        Location = posicao;
        Size = tamanho;
        // Stage mode always starts maximized. Otherwise the saved maximized flag decides.
        if ((janela ?? Config.Janela)?.Maximizada == true || Config.ModoPalco) WindowState = FormWindowState.Maximized;
    }

    void AplicarTamanhoDaJanelaPorPreferencia()
    {
        // A maximized or minimized window keeps its state; only its panel is laid out again.
        if (WindowState != FormWindowState.Normal) { ReposicionarPalco(); return; }
        var tamanho = TamanhoDoCorpo();
        var area = AreaDeTrabalho();
        tamanho.Width = Math.Min(tamanho.Width, area.Width);
        tamanho.Height = Math.Min(tamanho.Height, area.Height);
        // Keeps the current centre and clamps the result into the work area. Example: with an area
        // spanning 0–1920, a width of 1000 and a centre at x 1800, x becomes 1300 and is clamped
        // to 1920 − 1000 = 920.
        var centro = new Point(Left + Width / 2, Top + Height / 2);
        var retangulo = new Rectangle(centro.X - tamanho.Width / 2, centro.Y - tamanho.Height / 2, tamanho.Width, tamanho.Height);
        retangulo.X = Math.Clamp(retangulo.X, area.Left, Math.Max(area.Left, area.Right - retangulo.Width));
        retangulo.Y = Math.Clamp(retangulo.Y, area.Top, Math.Max(area.Top, area.Bottom - retangulo.Height));
        Bounds = retangulo;
        ReposicionarPalco();
    }

    void SalvarGeometriaAtual()
    {
        // RestoreBounds gives the normal-state rectangle when the window is maximized or
        // minimized, so the maximized size is never saved. The current DPI is stored so
        // MontarJanela can rescale the placement.
        var normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // A zero width means no usable rectangle, and the previous placement is kept.
        if (normal.Width <= 0) return;
        Config.Janela = new UserSettings.WindowPlacement { X = normal.X, Y = normal.Y, Largura = normal.Width, Altura = normal.Height, Maximizada = WindowState == FormWindowState.Maximized, Dpi = DeviceDpi };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Runs after the handle exists, which the native call needs.
        NativeMethods.DisableRoundedCorners(Handle);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Leaving and re-entering the maximized state after the window is shown makes Windows
        // compute the maximized bounds again. This time they go through WndProc's WM_GETMINMAXINFO
        // handling for the monitor the window is on.
        if (WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Every layout pass repositions the game panel, so it tracks the client size.
        ReposicionarPalco();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ReposicionarPalco();
        if (paginaPronta)
            Enviar(StringTable.ek(), new { maximizada = WindowState == FormWindowState.Maximized });
        if (WindowState == FormWindowState.Minimized)
            regua?.Hide();
        AgendarAtualizacao();
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        // A move can put the window on another monitor, so the ruler is repositioned and the
        // automatic stage profile is checked.
        AtualizarRegua();
        AplicarPerfilDeExibicaoSeMudou();
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // MinimumSize is recomputed for the new DPI: 760×480 points is 1140×720 pixels at 144 DPI.
        MinimumSize = new Size(Pixels(760), Pixels(480));
        ReposicionarPalco();
        // Posted so it runs after the current message, once the DPI change and its resize have
        // completed.
        BeginInvoke(new Action(AplicarPerfilDeExibicaoSeMudou));
    }

    void ReposicionarPalco()
    {
        // Guards against layout events raised before the constructor creates faixaCarregando.
        if (faixaCarregando is null) return;
        var cliente = ClientSize;
        int altura = TopoPx;
        // The game panel fills the client area between the top bar and the status strip. Example:
        // a client height of 1000 with TopoPx 66 and StatusPx 39 places the panel at y 66 with
        // height 895. Math.Max prevents negative sizes in a tiny window.
        faixaCarregando.SetBounds(0, altura, Math.Max(0, cliente.Width), Math.Max(0, cliente.Height - altura - StatusPx));
        AtualizarRegua();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        AgendarAtualizacao();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        ReportarFocoPalco();
        AgendarAtualizacao();
        // With automatic focus on, a session tab selected and no modal open, the game is brought
        // forward once activation has finished, through BeginInvoke.
        if (Config.FocoAutomatico && abaAtiva != StringTable.eI() && !modalAberto)
            BeginInvoke(new Action(FocarJogoAtivo));
    }

    /// <summary>Devolve o WebView à origem da área cliente quando o Windows o desloca.</summary>
    void CorrigirPosicaoDoWebView()
    {
        // Reads the WebView's window rectangle in screen coordinates and converts its corner to
        // client coordinates. Any result other than (0,0) is logged, and the window is moved back
        // and sized to the client area without changing z-order or activation.
        if (palco.IsDisposed || !palco.IsHandleCreated || WindowState == FormWindowState.Minimized) return;
        if (!NativeMethods.GetWindowRect(palco.Handle, out var retangulo)) return;
        var cima = PointToClient(new Point(retangulo.Left, retangulo.Top));
        if (cima.X == 0 && cima.Y == 0) return;
        Log.LogWarning(StringTable.Fb() + cima.X + StringTable.Bb() + cima.Y + StringTable.FC() + WindowState + StringTable.Fc());
        NativeMethods.SetWindowPos(palco.Handle, IntPtr.Zero, 0, 0, ClientSize.Width, ClientSize.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    protected override void WndProc(ref Message m)
    {
        // For every WM_SIZE except minimize, default handling runs first. The WebView position is
        // then checked at once and again after queued messages have run.
        if (m.Msg == WM_SIZE && m.WParam.ToInt64() != SIZE_MINIMIZED)
        {
            base.WndProc(ref m);
            CorrigirPosicaoDoWebView();
            BeginInvoke(new Action(CorrigirPosicaoDoWebView));
            return;
        }
        // && binds tighter than ||, so any display change, or a settings change that concerns the
        // work area, schedules the profile and size update. The message still falls through to
        // default handling.
        if (m.Msg == WM_DISPLAYCHANGE || m.Msg == WM_SETTINGCHANGE && m.WParam.ToInt64() == SPI_SETWORKAREA)
            BeginInvoke(new Action(AoMudarAreaDeTrabalho));
        if (m.Msg == WM_GETMINMAXINFO)
        {
            // Default handling fills the structure first, and the fields below then override it.
            base.WndProc(ref m);
            // Maximizar respeita a área de trabalho do monitor atual.
            var monitor = Screen.FromHandle(Handle);
            var workArea = AreaDeTrabalho(monitor);
            var info = Marshal.PtrToStructure<NativeMinMaxInfo>(m.LParam);
            // MaxPosition is relative to the monitor's origin, not to the virtual screen. Example:
            // a monitor at x 1920 with a 48-pixel taskbar on its left gives X = 1968 − 1920 = 48.
            info.MaxPosition = new NativePoint { X = workArea.Left - monitor.Bounds.Left, Y = workArea.Top - monitor.Bounds.Top };
            info.MaxSize = new NativePoint { X = workArea.Width, Y = workArea.Height };
            // MinTrackSize enforces MinimumSize while the user drag-resizes.
            info.MinTrackSize = new NativePoint { X = MinimumSize.Width, Y = MinimumSize.Height };
            // fDeleteOld is false because the unmanaged block holds only integers, so nothing
            // needs freeing before the write.
            Marshal.StructureToPtr(info, m.LParam, false);
            return;
        }
        if (m.Msg == WM_PARENTNOTIFY)
        {
            // The low word of WParam names the child event. A left click in a child window while a
            // session tab is selected forces that session's game to the foreground, and the
            // message then continues to default handling.
            if ((m.WParam.ToInt64() & 0xffff) == WM_LBUTTONDOWN && abaAtiva != StringTable.eI())
                SessionManager.ForceForeground(sessoes.FindById(abaAtiva));
        }
        base.WndProc(ref m);
    }

    /// <summary>Inicia o arraste ou redimensionamento nativo pela borda indicada.</summary>
    void RedimensionarAncorado(int direcao)
    {
        // While maximized, border resizing is ignored, but a caption drag is still passed on.
        if (WindowState == FormWindowState.Maximized && direcao != HTCAPTION) return;
        // Releasing mouse capture and then sending WM_NCLBUTTONDOWN with a hit-test code makes
        // Windows run its own move or size loop, as if that part of the frame had been pressed.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(direcao), IntPtr.Zero);
    }

    /// <summary>Traz a janela ao primeiro plano; usado pela bandeja e pelos alertas.</summary>
    public void ShowAndActivate()
    {
        // The tray icon is hidden whenever the window comes back.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        bandeja.Visible = false;
        Activate();
        NativeMethods.SetForegroundWindow(Handle);
        AtualizarRegua();
    }

    void EsconderParaBandeja()
    {
        // The tray icon appears before the window hides, so the app stays reachable.
        bandeja.Visible = true;
        regua.Hide();
        Hide();
        // The balloon about the tray is shown only once, and the flag is saved immediately.
        if (!Config.AvisouBandeja)
        {
            Config.AvisouBandeja = true;
            Config.Save();
            bandeja.ShowBalloonTip(4000, StringTable.bW(), StringTable.FD(), ToolTipIcon.Info);
        }
    }

    ContextMenuStrip MenuDaBandeja()
    {
        var menu = new ContextMenuStrip();
        // Open restores the window. Exit goes through TratarFechamento(true), which still stops
        // when sessions are open.
        menu.Items.Add(StringTable.Fd(), null, AoAbrirPelaBandeja);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(StringTable.FE(), null, AoSairPelaBandeja);
        return menu;
    }

    Icon? IconeDaBandeja()
    {
        try
        {
            string caminho = Application.ExecutablePath;
            var tamanho = SystemInformation.SmallIconSize;
            // Extracts the icon at the system's small-icon size. On null or failure, the form's
            // own icon is used.
            return Icon.ExtractIcon(caminho, 0, tamanho.Width) ?? Icon;
        }
        catch
        {
            return Icon;
        }
    }

    public void ShowInitialWindow()
    {
        janelaInicialMostrada = true;
        // The page is told the window is being shown before any tray or minimized handling.
        Enviar(StringTable.Fe(), true);
        // Either the command-line flag or the saved setting starts the app minimized. With
        // close-to-tray on, the window is shown and then hidden to the tray; otherwise it opens
        // minimized on the taskbar.
        if (opcoes.StartMinimized || Config.IniciarMinimizado)
        {
            if (Config.FecharParaBandeja)
            {
                Show();
                EsconderParaBandeja();
                return;
            }
            WindowState = FormWindowState.Minimized;
        }
        Show();
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are intercepted and routed through TratarFechamento.
        // Once saindo is set, or for other reasons such as shutdown, the close proceeds.
        if (!saindo && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            TratarFechamento(false);
            return;
        }
        base.OnFormClosing(e);
    }

    void TratarFechamento(bool encerrarDeVerdade)
    {
        // Close-to-tray applies only to a non-forced close of a visible window.
        if (!encerrarDeVerdade && Config.FecharParaBandeja && Visible) { EsconderParaBandeja(); return; }
        // Open sessions block the exit even when it is forced. The window is brought up and the
        // page is told how many sessions are open, and the decision is left to a later command.
        if (sessoes.Abertas > 0)
        {
            ShowAndActivate();
            Enviar(StringTable.FF(), new { abertas = sessoes.Abertas });
            return;
        }
        SairDeVerdade();
    }

    void SairDeVerdade()
    {
        // saindo prevents a second run and lets OnFormClosing allow the final Close.
        if (saindo) return;
        saindo = true;
        // Geometry is saved before hiding, and settings and accounts are written before sessions
        // are closed.
        SalvarGeometriaAtual();
        Config.Save();
        contas.Save();
        regua.Hide();
        Hide();
        sessoes.CloseAll();
        bandeja.Visible = false;
        bandeja.Dispose();
        regua.Dispose();
        if (Config.LimparCacheAoSair) LimparCachePalco();
        Log.LogInfo(StringTable.Ff());
        Close();
    }

    /// <summary>Apaga o cache da interface no UserDataFolder do WebView2.</summary>
    void LimparCachePalco()
    {
        try
        {
            // The WebView is disposed, then 300 ms pass before the cache folder is deleted. Any
            // failure is only logged.
            string caminho = Path.Combine(AppPaths.PastaWebView, StringTable.FG(), StringTable.Fg(), StringTable.FH());
            palco.Dispose();
            Thread.Sleep(300);
            if (Directory.Exists(caminho)) Directory.Delete(caminho, true);
        }
        catch (Exception e) { Log.LogWarning(StringTable.Fh() + e.Message); }
    }

    /// <summary>Inicializa o WebView2 e carrega a interface; as contas chegam depois por mensagem.</summary>
    public async Task InitializeWebViewAsync()
    {
        try
        {
            // If WebView2 fails to start, Pronta is faulted, so code awaiting it sees the
            // exception instead of waiting forever.
            await palco.EnsureCoreWebView2Async(ambientePalco);
        }
        catch (Exception erro)
        {
            Log.LogError(StringTable.Gp(), erro);
            Pronta.TrySetException(erro);
            return;
        }
        var web = palco.CoreWebView2;
        var config = web.Settings;
        // Developer tools, default context menus and browser accelerator keys are on only when
        // Port is positive. Script dialogs, zoom controls, autofill and the built-in error page
        // are always off.
        bool depuracao = opcoes.Port > 0;
        config.AreDevToolsEnabled = depuracao;
        config.AreDefaultContextMenusEnabled = depuracao;
        config.AreDefaultScriptDialogsEnabled = false;
        config.IsStatusBarEnabled = false;
        config.IsZoomControlEnabled = false;
        config.IsPinchZoomEnabled = false;
        config.IsSwipeNavigationEnabled = false;
        config.AreBrowserAcceleratorKeysEnabled = depuracao;
        config.IsPasswordAutosaveEnabled = false;
        config.IsGeneralAutofillEnabled = false;
        config.IsBuiltInErrorPageEnabled = false;
        // The setter can throw on runtimes without the property, and that failure is ignored.
        try { config.IsNonClientRegionSupportEnabled = true; }
        catch { /* depende do runtime */ }
        // The WebView zoom equals the interface zoom, which is why page units convert to pixels
        // through Escala × Zoom elsewhere.
        palco.ZoomFactor = Zoom;
        EmbeddedAssetLoader.RegisterResourceHandler(web, ambientePalco);
        // Navigation to any URI that does not start with the StringTable.Ey() prefix is cancelled
        // and handed to AbrirExterno. New-window requests get the same treatment, so the WebView
        // itself only shows pages under that prefix.
        web.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(StringTable.Ey(), StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; AbrirExterno(e.Uri); } };
        web.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            AbrirExterno(e.Uri);
        };
        // Every permission request is denied.
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Each message is handled asynchronously, so several commands can be in progress at once
        // while they await.
        web.WebMessageReceived += async (_, e) => await ProcessarMensagemAsync(e.WebMessageAsJson);
        // A crashed or unresponsive renderer reloads the page. If the reloaded page sends its
        // ready command again, ExecutarComandoAsync returns the initial state again and clears the
        // cached layout.
        web.ProcessFailed += (_, e) =>
        {
            Log.LogError(StringTable.Ge() + e.ProcessFailedKind + StringTable.GF(), null);
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                web.Reload();
        };
        web.Navigate(StringTable.GQ());
    }

    static void AbrirExterno(string url)
    {
        // Only absolute URIs with one of the two schemes from StringTable are opened; any other
        // URI is dropped silently. The shell opens the URI, and a start failure is logged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != StringTable.BL() && uri.Scheme != StringTable.Bl()) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e) { Log.LogError(StringTable.FI(), e); }
    }

    void Enviar(string evento, object? corpo)
    {
        // Events are dropped while the WebView is not initialized. Each event goes out in an
        // envelope holding a type tag, the event name and its data.
        if (palco.CoreWebView2 == null) return;
        string json = JsonSerializer.Serialize(new { tipo = StringTable.Fi(), evento, dados = corpo }, opcoesJson);
        palco.CoreWebView2.PostWebMessageAsJson(json);
    }

    void Responder(int id, bool ok, object? resultado, string? erro = null, string? tipoErro = null)
    {
        // A request id of zero or less means the page expects no reply.
        if (palco.CoreWebView2 == null || id <= 0) return;
        string json = JsonSerializer.Serialize(new { tipo = StringTable.FJ(), id, ok, resultado, erro, tipoErro }, opcoesJson);
        palco.CoreWebView2.PostWebMessageAsJson(json);
    }

    async Task ProcessarMensagemAsync(string json)
    {
        // id and comando are set before anything can throw, so an error reply still carries the
        // request id once it was parsed. Malformed JSON leaves id at 0, so the error is logged but
        // not answered.
        int id = 0;
        string comando = StringTable.aS();
        try
        {
            var mensagem = JsonNode.Parse(json);
            // A missing or non-object data field becomes an empty object, so commands can index it
            // without null checks.
            id = ((int?)mensagem?[StringTable.Gq()]).GetValueOrDefault();
            comando = (string?)mensagem?[StringTable.Cc()] ?? StringTable.y();
            var dados = mensagem?[StringTable.GR()] as JsonObject ?? new JsonObject();
            var resultado = await ExecutarComandoAsync(comando, dados);
            Responder(id, true, resultado);
        }
        catch (ApiException e)
        {
            // An ApiException passes its message and Tipo to the page. Any other exception is
            // logged with the command name and answered with a fixed message.
            Responder(id, false, null, e.Message, e.Tipo);
        }
        catch (Exception e)
        {
            Log.LogError(StringTable.Gr() + comando, e);
            Responder(id, false, null, StringTable.GS());
        }
    }

    async Task<object?> ExecutarComandoAsync(string comando, JsonObject dados)
    {
        // Ready command: marks the page ready, completes Pronta, starts a background refresh of
        // areas, account and networks, and posts a ruler update. The initial state is returned at
        // once, without waiting for the refresh.
        if (comando == StringTable.GZ())
        {
            paginaPronta = true;
            Pronta.TrySetResult(true);
            _ = AtualizarInicioAsync();
            ultimoLayoutEnviado = null;
            BeginInvoke(new Action(AtualizarRegua));
            return EstadoInicial();
        }
        // This command only acknowledges, with no action.
        if (comando == StringTable.gA())
            return null;
        // The remember flag defaults to true when absent.
        if (comando == StringTable.fW())
            return await EntrarAsync((string?)dados[StringTable.gh()], (string?)dados[StringTable.gI()], ((bool?)dados[StringTable.gi()]).GetValueOrDefault(true));
        if (comando == StringTable.gC())
        {
            // Selecting an account saves it as active and refreshes its character data in the
            // background. The reply tells the page whether a password must be typed.
            var conta = contas.FindById((string?)dados[StringTable.Gq()]) ?? throw new ApiException(StringTable.gJ(), 0, -1);
            Config.ContaAtiva = conta.Id;
            Config.Save();
            _ = EnriquecerContaAsync(conta);
            Enviar(StringTable.Bi(), EstadoDasAbas());
            return new { conta = DadosConta(conta), precisaSenha = !conta.PodeEntrarSozinha };
        }
        if (comando == StringTable.ga())
        {
            string? id = (string?)dados[StringTable.Gq()];
            // An account with an open session cannot be removed. If the removed account was
            // active, the most recently used remaining account becomes active, or none if the list
            // is empty.
            if (sessoes.FindByAccount(id) != null) throw new ApiException(StringTable.gj(), 0, -1);
            contas.Remove(id);
            if (Config.ContaAtiva == id)
            {
                Config.ContaAtiva = contas.Lista.OrderByDescending(c => c.UltimoAcesso).FirstOrDefault()?.Id;
                Config.Save();
            }
            return EstadoInicial();
        }
        if (comando == StringTable.gD())
        {
            await CarregarAreasAsync(true);
            var conta = contas.FindById(Config.ContaAtiva);
            if (conta != null) await EnriquecerContaAsync(conta);
            return null;
        }
        if (comando == StringTable.gE())
        {
            var conta = contas.FindById(Config.ContaAtiva) ?? throw new ApiException(StringTable.gK(), 0, -1);
            // A launch first runs a fresh process scan. A pending alert blocks the launch, with a
            // Tipo that depends on whether a forbidden program was named.
            await Task.Run(() => IntegrityChecker.ScanProcesses());
            string? alerta = IntegrityChecker.BuildAlertMessage();
            if (alerta != null)
                throw new ApiException(alerta, 0, -1) { Tipo = IntegrityChecker.ProgramaProibido != null ? StringTable.Gu() : StringTable.Cu() };
            // The area is the requested one, else the account's last server. An unknown id falls
            // back to the first area, and a list that is still empty after a forced reload is an
            // error.
            int areaId = (int?)dados[StringTable.du()] ?? conta.UltimoServidor;
            if (areas.Count == 0) await CarregarAreasAsync(true);
            var area = areas.FirstOrDefault(a => a.AreaId == areaId) ?? areas.FirstOrDefault() ?? throw new ApiException(StringTable.gk(), 0, -1);
            conta.UltimoServidor = area.AreaId;
            // The account's choice is saved before the session opens, and the new session's tab is
            // then selected.
            conta.UltimoAcesso = DateTime.Now;
            contas.Save();
            var sessao = sessoes.OpenSession(conta, area);
            TrocarAba(sessao.SessionId);
            return new { id = sessao.SessionId };
        }
        if (comando == StringTable.ge())
        {
            // A random name is fetched from the area's Quest URL or a resolved default. Any
            // failure returns null text instead of an error.
            var area = AreaDaRequisicao(dados, contas.FindById(Config.ContaAtiva));
            try
            {
                string url = area?.Quest ?? motor.Resolve(StringTable.dW());
                var texto = await RemoteClient.FetchRandomNameAsync(url, ((bool?)dados[StringTable.gL()]).GetValueOrDefault(true));
                return new { texto };
            }
            catch (Exception e)
            {
                Log.LogWarning(StringTable.gl() + e.Message);
                return new { texto = (string?)null };
            }
        }
        if (comando == StringTable.gd())
        {
            var conta = contas.FindById(Config.ContaAtiva) ?? throw new ApiException(StringTable.gM(), 0, -1);
            // The name is trimmed and must be 1 to 14 characters long.
            string nome = ((string?)dados[StringTable.gm()] ?? StringTable.y()).Trim();
            if (nome.Length == 0) throw new ApiException(StringTable.gN(), 0, -1);
            if (nome.Length > 14) throw new ApiException(StringTable.gn(), 0, -1);
            bool opcao = ((bool?)dados[StringTable.gL()]).GetValueOrDefault(true);
            if (areas.Count == 0) await CarregarAreasAsync(true);
            var area = AreaDaRequisicao(dados, conta) ?? throw new ApiException(StringTable.gk(), 0, -1);
            // A token is required, and LoadTokenAsync may log in again with the saved password to
            // get one.
            string token = await LoadTokenAsync(conta, false) ?? throw new ApiException(StringTable.gO(), 0, -1);
            bool existente = false;
            bool expirado = false;
            // A 401 causes one retry with a token forced fresh by a new login. A 409 on either try
            // means the character already exists; it is reported as existente, not as an error.
            // Other failures propagate to the page.
            try
            {
                await motor.CreateCharacterAsync(conta.UHash, area.AreaId, token, nome, opcao);
            }
            catch (ApiException e) when (e.Status == 401) { expirado = true; }
            catch (ApiException e) when (e.Status == 409) { existente = true; }
            if (expirado)
            {
                token = await LoadTokenAsync(conta, true) ?? throw new ApiException(StringTable.gO(), 0, -1);
                try
                {
                    await motor.CreateCharacterAsync(conta.UHash, area.AreaId, token, nome, opcao);
                }
                catch (ApiException e) when (e.Status == 409) { existente = true; }
            }
            Log.LogInfo(!existente
                ? StringTable.go() + conta.Nome + StringTable.X() + area.Nome + StringTable.x()
                : StringTable.gP() + conta.Nome + StringTable.gp());
            // In both cases the area becomes the account's last server and the character data is
            // reloaded.
            conta.UltimoServidor = area.AreaId;
            contas.Save();
            await EnriquecerContaAsync(conta);
            return new { conta = DadosConta(conta), existente };
        }
        if (comando == StringTable.gF())
        {
            // A missing id selects the base tab value, and TrocarAba also maps unknown ids to it.
            TrocarAba((string?)dados[StringTable.Gq()] ?? StringTable.eI());
            return null;
        }
        if (comando == StringTable.gc())
        {
            sessoes.CloseSession((string?)dados[StringTable.Gq()]);
            return null;
        }
        if (comando == StringTable.gf())
        {
            sessoes.ReconnectSession((string?)dados[StringTable.Gq()]);
            return null;
        }
        if (comando == StringTable.gB())
        {
            sessoes.ReopenSession((string?)dados[StringTable.Gq()]);
            return null;
        }
        if (comando == StringTable.gG())
        {
            AplicarConfiguracoes(dados);
            return ConfigParaPagina();
        }
        if (comando == StringTable.gg())
        {
            // Reset builds default settings but carries over the active account, window placement,
            // networks and the tray notice flag. It then feeds them through the same path the page
            // uses, so resizing, host updates and broadcasts still happen.
            var padrao = new UserSettings { ContaAtiva = Config.ContaAtiva, Janela = Config.Janela, Redes = Config.Redes, AvisouBandeja = Config.AvisouBandeja };
            AplicarConfiguracoes((JsonNode.Parse(JsonSerializer.Serialize(padrao)) as JsonObject)!);
            return ConfigParaPagina();
        }
        if (comando == StringTable.gH())
        {
            AbrirLink((string?)dados[StringTable.gQ()], dados);
            return null;
        }
        if (comando == StringTable.gb())
        {
            // With both flags set, only a screenshot is taken and the modal state is left
            // unchanged.
            bool ativo = ((bool?)dados[StringTable.gq()]).GetValueOrDefault();
            if (ativo && ((bool?)dados[StringTable.gR()]).GetValueOrDefault())
                return CapturarJogo();
            modalAberto = ativo;
            areaModal = Rectangle.Empty;
            if (ativo && dados[StringTable.gr()] is JsonObject retangulo)
            {
                // Position is truncated and size rounded up, so the rectangle covers the whole
                // modal in page units.
                areaModal = new Rectangle((int)(double)retangulo[StringTable.ey()]!, (int)(double)retangulo[StringTable.gS()]!,
                    (int)Math.Ceiling((double)retangulo[StringTable.gs()]!), (int)Math.Ceiling((double)retangulo[StringTable.gT()]!));
            }
            AtualizarVisibilidade();
            // Closing a modal gives focus back to the active game when automatic focus is on.
            if (!ativo && Config.FocoAutomatico && abaAtiva != StringTable.eI())
                BeginInvoke(new Action(FocarJogoAtivo));
            return null;
        }
        if (comando == StringTable.ek())
        {
            ComandoDeJanela((string?)dados[StringTable.Cc()], (string?)dados[StringTable.gt()]);
            return null;
        }
        if (comando == StringTable.Cf())
        {
            // Three branches: hide to the tray; a forced close, which still stops on open
            // sessions; or an immediate exit. The exit is posted so that this request's reply is
            // sent before the window closes.
            if (((bool?)dados[StringTable.gU()]).GetValueOrDefault())
                EsconderParaBandeja();
            else if (((bool?)dados[StringTable.gu()]).GetValueOrDefault())
                TratarFechamento(true);
            else
                BeginInvoke(new Action(SairDeVerdade));
            return null;
        }
        if (comando == StringTable.BM())
            return await ExecutarAtualizacaoAsync((string?)dados[StringTable.Cc()]);
        if (comando == StringTable.Gz())
            return await AbrirPastaAsync((string?)dados[StringTable.Cc()]);
        // Unknown commands become an error reply naming the command.
        throw new ApiException(StringTable.gV() + comando, 0, -1);
    }

    public void SendVersionInfo()
    {
        // Sent only to a ready page; before that, the version reaches the page through
        // EstadoInicial.
        if (paginaPronta) Enviar(StringTable.BI(), new { versao = ambiente.Versao });
    }

    /// <summary>
    /// Snapshot returned for the ready command and after removing an account. It covers settings,
    /// accounts sorted by last access, areas, tabs, window state, integrity and screen limits.
    /// </summary>
    object EstadoInicial()
    {
        return new {
            versao = AppPaths.VersaoTexto,
            versaoCliente = ambiente.Versao,
            config = ConfigParaPagina(),
            contas = contas.Lista.OrderByDescending(c => c.UltimoAcesso).Select(DadosConta).ToList(),
            contaAtiva = contas.FindById(Config.ContaAtiva)?.Id,
            areas = areas.Select(DadosArea).ToList(),
            redes = Config.Redes,
            abas = EstadoDasAbas(),
            maximizada = WindowState == FormWindowState.Maximized,
            depuracao = opcoes.Port > 0,
            tabelas = ValueTables.GetEntries(),
            integridade = EstadoIntegridade(),
            instalado = atualizador.Instalado,
            tela = LimitesDaTela(),
            janelaMostrada = janelaInicialMostrada
        };
    }

    object LimitesDaTela()
    {
        // Returns the work area in 96-DPI units plus the bar height with zoom but without DPI.
        // Example: a 1920×1040 area at 120 DPI gives 1536×832, and normal bars with status at 100%
        // give 70.
        var area = AreaDeTrabalho();
        return new {
            largura = (int)Math.Round(area.Width / Escala),
            altura = (int)Math.Round(area.Height / Escala),
            barras = (int)Math.Round((TopoLogico + StatusLogico) * Zoom)
        };
    }

    static object EstadoIntegridade()
    {
        return new { alerta = IntegrityChecker.BuildAlertMessage(), programa = IntegrityChecker.ProgramaProibido };
    }

    object ConfigParaPagina()
    {
        // Returns the live settings object itself; the caller serializes it.
        return Config;
    }

    object DadosConta(Account conta)
    {
        // sessao is the id of the account's open session, or null.
        return new {
            id = conta.Id, nome = conta.Nome, login = conta.Login, apelido = conta.Apelido, nivel = conta.Nivel,
            menino = conta.Menino, poder = conta.Poder, lembrar = conta.Lembrar, podeEntrarSozinha = conta.PodeEntrarSozinha,
            ultimoServidor = conta.UltimoServidor, sessao = sessoes?.FindByAccount(conta.Id)?.SessionId
        };
    }

    static object DadosArea(Area area)
    {
        return new { id = area.AreaId, nome = area.Nome, online = area.Online, estadoConhecido = area.EstadoConhecido, jogadores = area.Jogadores };
    }

    object EstadoDasAbas()
    {
        var abas = sessoes?.Lista.Select(s => new {
            id = s.SessionId, contaId = s.Conta.Id, titulo = s.Titulo, conta = s.Conta.Nome,
            estado = s.Estado.ToString().ToLowerInvariant(), msg = s.Mensagem, rodou = s.Rodou,
            acaoErro = s.AcaoErro, numero = s.Numero, servidor = s.Servidor?.Nome
        }).ToList();
        // Scale of the active tab's host; it is 1 when no session is selected or the session has
        // no host.
        double? escala = sessoes?.FindById(abaAtiva)?.Host?.EscalaAtual;
        return new { abaAtiva, abas, escala = escala.GetValueOrDefault(1d) };
    }

    async Task AtualizarInicioAsync()
    {
        // Areas load first because EnriquecerContaAsync picks its server from them. Networks load
        // without being awaited.
        await CarregarAreasAsync(true);
        var conta = contas.FindById(Config.ContaAtiva);
        if (conta != null) await EnriquecerContaAsync(conta);
        _ = CarregarRedesAsync();
    }

    async Task CarregarAreasAsync(bool forcar)
    {
        try
        {
            // A forced call reloads the list; otherwise only an empty list is loaded. The status
            // refresh runs for all areas in parallel.
            if (forcar || areas.Count == 0)
                areas = await motor.LoadAreasAsync();
            await Task.WhenAll(areas.Select(a => RemoteClient.RefreshStatusAsync(a)));
        }
        catch (ApiException e)
        {
            Log.LogWarning(StringTable.GN() + e.Message);
        }
        catch (Exception e)
        {
            Log.LogError(StringTable.Gn(), e);
        }
        // The current list is sent even after an error, so the page always gets an update.
        Enviar(StringTable.Gn(), areas.Select(DadosArea).ToList());
    }

    Area? AreaDaRequisicao(JsonObject dados, Account? conta)
    {
        // Uses the requested id, else the account's last server, else 0. With no match it falls
        // back to the first area, so null comes back only when no areas are loaded.
        int areaId = (int?)dados[StringTable.du()] ?? conta?.UltimoServidor ?? 0;
        return areas.FirstOrDefault(a => a.AreaId == areaId) ?? areas.FirstOrDefault();
    }

    /// <summary>Atualiza apelido, nível e poder da conta a partir do personagem no servidor.</summary>
    async Task EnriquecerContaAsync(Account conta)
    {
        try
        {
            // Uses the same fallback as AreaDaRequisicao, starting from the account's last server.
            var area = areas.FirstOrDefault(a => a.AreaId == conta.UltimoServidor) ?? areas.FirstOrDefault();
            string url = area?.Quest ?? motor.Resolve(StringTable.dW());
            var personagem = await RemoteClient.FindCharacterAsync(url, conta.UHash);
            // When no character is found, the fields are reset: Apelido null, Nivel 0, Menino
            // true, Poder 0. Any failure is only logged and leaves the account unchanged.
            conta.Apelido = personagem?.Apelido;
            conta.Nivel = personagem?.Nivel ?? 0;
            conta.Menino = personagem?.Menino ?? true;
            conta.Poder = personagem?.Poder ?? 0;
            contas.Save();
            Enviar(StringTable.Gl(), DadosConta(conta));
        }
        catch (Exception erro) { Log.LogWarning(StringTable.GM() + erro.Message); }
    }

    async Task CarregarRedesAsync()
    {
        try
        {
            // Fetched networks replace the saved ones and are persisted. A failure keeps the old
            // list.
            var redes = await motor.GetSiteDataAsync();
            Config.Redes = redes;
            Config.Save();
            Enviar(StringTable.Fo(), redes);
        }
        catch (Exception e) { Log.LogWarning(StringTable.Gm() + e.Message); }
    }

    /// <summary>Verifica programas proibidos; com contas abertas avisa e, após 15 s, encerra as sessões.</summary>
    async Task VigiarProcessosAsync()
    {
        // Skipped while a previous scan is still running or the app is exiting.
        if (vigiaEmCurso || saindo) return;
        vigiaEmCurso = true;
        try
        {
            try
            {
                // The previous finding is read before the scan so a change can be detected. The
                // page receives the integrity state on every change.
                string? anterior = IntegrityChecker.ProgramaProibido;
                string? atual = await Task.Run(() => IntegrityChecker.ScanProcesses());
                if (atual != anterior) Enviar(StringTable.Gu(), EstadoIntegridade());
                if (atual == null)
                {
                    inicioAlerta = null;
                    return;
                }
                // With no open sessions, a finding only updates the page and no countdown starts.
                if (sessoes.Abertas == 0)
                {
                    inicioAlerta = null;
                    return;
                }
                // When the finding changes, it is reported for every session whose account has a
                // token, without waiting for those calls.
                if (atual != anterior)
                {
                    var achado = IntegrityChecker.Achado;
                    if (achado != null)
                    {
                        foreach (var sessao in sessoes.Lista.Where(s => s.Conta?.Token != null).ToList())
                            _ = motor.ReportEventAsync(sessao.Conta.UHash, sessao.Conta.Token, achado);
                    }
                }
                // On the first tick with a finding, the countdown starts, the window is brought
                // forward, the page is told 15 seconds remain, and scans switch to every 5 s.
                // Example: found at t=0, the ticks near 5 and 10 s do nothing, and the tick near
                // 15 s closes all sessions.
                if (!inicioAlerta.HasValue)
                {
                    inicioAlerta = DateTime.Now;
                    Log.LogWarning(StringTable.Cv() + atual + StringTable.gv());
                    ShowAndActivate();
                    Enviar(StringTable.gW(), new { programa = atual, segundos = 15 });
                    timerVigia.Interval = 5000;
                }
                else if ((DateTime.Now - inicioAlerta.Value).TotalSeconds >= 15d)
                {
                    Log.LogWarning(StringTable.Cv() + atual + StringTable.gw());
                    foreach (var sessao in sessoes.Lista.ToList())
                        sessoes.CloseSession(sessao.SessionId);
                    // The countdown resets after the sessions close, so a program that keeps
                    // running starts a new countdown only once sessions are open again.
                    inicioAlerta = null;
                    Enviar(StringTable.gW(), new { programa = atual, segundos = 0, encerradas = true });
                }
            }
            catch (Exception e)
            {
                Log.LogWarning(StringTable.Cv() + e.Message);
            }
        }
        finally
        {
            // The 20 s interval returns whenever no countdown is pending, including after errors
            // and after the sessions were closed.
            if (!inicioAlerta.HasValue) timerVigia.Interval = 20000;
            vigiaEmCurso = false;
        }
    }

    async Task<object?> EntrarAsync(string? login, string? senha, bool lembrar)
    {
        // The login is trimmed, and an empty login or password fails before any network call.
        login = (login ?? StringTable.y()).Trim();
        if (login.Length == 0 || string.IsNullOrEmpty(senha))
            throw new ApiException(StringTable.GO(), 0, -1);
        // A failed login propagates as an exception to ProcessarMensagemAsync.
        var (token, uhash, nome) = await motor.LoginAsync(login, senha);
        var conta = contas.RegisterLogin(login, senha, lembrar, token, uhash, nome);
        Config.ContaAtiva = conta.Id;
        Config.Save();
        Log.LogInfo(StringTable.Go() + nome + StringTable.GP() + lembrar + StringTable.x());
        await EnriquecerContaAsync(conta);
        return new {
            conta = DadosConta(conta),
            contas = contas.Lista.OrderByDescending(c => c.UltimoAcesso).Select(DadosConta).ToList()
        };
    }

    /// <summary>Devolve um token válido da conta, renovando com a senha lembrada quando preciso.</summary>
    public async Task<string?> LoadTokenAsync(Account conta, bool forcar)
    {
        // A still-valid token is reused unless forcar is set. Without a saved password, nothing
        // can renew the token.
        if (!forcar && conta.TokenValido) return conta.Token;
        if (string.IsNullOrEmpty(conta.Senha)) return null;
        try
        {
            var (token, _, nome) = await motor.LoginAsync(conta.Login, conta.Senha);
            conta.Token = token;
            conta.Nome = nome;
            // Expiry is stored as Unix seconds, 11.5 hours from now.
            conta.TokenExpira = DateTimeOffset.UtcNow.AddHours(11.5).ToUnixTimeSeconds();
            contas.Save();
            return token;
        }
        catch (ApiException e) when (e.Status == 401 || e.Status == 422)
        {
            // Rejected credentials (401 or 422) clear the saved password and token, so later calls
            // do not retry them, and the page receives the updated account. Other errors
            // propagate.
            Log.LogWarning(StringTable.GY() + conta.Nome + StringTable.Gy());
            conta.Senha = null;
            conta.Token = null;
            contas.Save();
            Enviar(StringTable.Gl(), DadosConta(conta));
            return null;
        }
    }

    public GameHostPanel CreateTab(GameSession sessao)
    {
        // Each host starts hidden inside faixaCarregando with the current display settings.
        // AtualizarVisibilidade later shows only the active one.
        var host = new GameHostPanel {
            Dock = DockStyle.Fill, Visible = false, Preencher = Config.Preencher, Mesa = Config.MostrarMesa,
            Resolucao = ResolucaoDaInterface(), Conteudo = Config.Conteudo, PalcoAuto = Config.ModoPalco && Config.PalcoAutomatico
        };
        AplicarReservas(host);
        // When the host's scale changes, it is synced to the session. The tab state is resent only
        // for the active tab, because EstadoDasAbas reports only that tab's scale.
        host.EscalaMudou += () => {
                sessoes.SyncScale(sessao);
                if (abaAtiva == sessao.SessionId) Enviar(StringTable.Bi(), EstadoDasAbas());
            };
        faixaCarregando.Controls.Add(host);
        return host;
    }

    Size ResolucaoDaInterface()
    {
        var (larguraAplicativo, alturaAplicativo) = Config.GetResolutionSize();
        return new Size(larguraAplicativo, alturaAplicativo);
    }

    public void CloseTab(GameSession sessao)
    {
        // The host is removed from the panel and disposed before the session drops its reference.
        if (sessao.Host != null) { faixaCarregando.Controls.Remove(sessao.Host); sessao.Host.Dispose(); sessao.Host = null; }
        // Closing the active tab selects the last session in the list, or the base tab value when
        // none remain.
        if (abaAtiva == sessao.SessionId) abaAtiva = sessoes.Lista.LastOrDefault()?.SessionId ?? StringTable.eI();
        AtualizarVisibilidade();
    }

    public void RefreshTabs()
    {
        AtualizarVisibilidade();
        Enviar(StringTable.Bi(), EstadoDasAbas());
        Enviar(StringTable.Fj(), contas.Lista.OrderByDescending(c => c.UltimoAcesso).Select(DadosConta).ToList());
        int abertas = sessoes.Abertas;
        // The tray tooltip depends on the number of open sessions: zero, one, or a text built
        // around the count.
        bandeja.Text = abertas switch
        {
            0 => StringTable.bW(),
            1 => StringTable.FK(),
            _ => StringTable.Fk() + abertas + StringTable.FL()
        };
        sessoes.ApplyProcessPriorities();
        sessoes.SyncMuteState();
        AgendarAtualizacao();
    }

    void TrocarAba(string id)
    {
        // Unknown ids fall back to the base tab value, so abaAtiva never names a missing session
        // when set here.
        if (id != StringTable.eI() && sessoes.FindById(id) == null) id = StringTable.eI();
        abaAtiva = id;
        AtualizarVisibilidade();
        Enviar(StringTable.Bi(), EstadoDasAbas());
        // Focus is forced only after queued messages have run.
        if (Config.FocoAutomatico && id != StringTable.eI())
            BeginInvoke(new Action(() => SessionManager.ForceForeground(sessoes.FindById(id))));
        sessoes.ApplyProcessPriorities();
        sessoes.SyncMuteState();
        AgendarAtualizacao();
        var conta = contas.FindById(Config.ContaAtiva);
        // Returning to the base tab refreshes the active account's character data at most once
        // every 20 seconds.
        if (id == StringTable.eI() && conta != null && (DateTime.Now - ultimoEnriquecimento).TotalSeconds > 20d)
        {
            ultimoEnriquecimento = DateTime.Now;
            _ = EnriquecerContaAsync(conta);
        }
    }

    void AtualizarVisibilidade()
    {
        // The game panel is shown only when the active session is playing and no modal is open.
        // Every host except the active one is hidden.
        var ativa = sessoes?.FindById(abaAtiva);
        bool visivel = ativa != null && ativa.Estado == DravoLin.EstadoSessao.Jogando && !modalAberto;
        foreach (var sessao in sessoes?.Lista ?? new List<GameSession>())
        {
            if (sessao.Host != null) sessao.Host.Visible = sessao == ativa;
        }
        if (faixaCarregando.Visible != visivel) faixaCarregando.Visible = visivel;
        if (visivel)
        {
            // Each time the panel is shown, it is brought in front of the WebView again and the
            // active host is refreshed.
            faixaCarregando.BringToFront();
            ativa!.Host?.RefreshChild(true);
        }
        AtualizarRegua();
    }

    Rectangle AreaDoCorpo()
        => GameHostPanel.ComputeGameArea(faixaCarregando.ClientSize, DeviceDpi, Config.Preencher, ResolucaoDaInterface(),
            Config.Conteudo, out _, Config.ModoPalco && Config.PalcoAutomatico, ReservaLados, ReservaBaixo);

    /// <summary>Recorta o painel do jogo à área do corpo e informa a página quando o layout muda.</summary>
    void AtualizarRegiaoDoPainel()
    {
        if (faixaCarregando == null || sessoes == null) return;
        var ativa = sessoes.FindById(abaAtiva);
        // Clipping applies only when Palco is set and a session is selected.
        bool recortar = (Config.Palco || SimplesTabelas || SimplesRegua) && ativa != null;
        var area = recortar ? AreaDoCorpo() : Rectangle.Empty;
        if (recortar && ativa!.Host != null)
        {
            // While the panel is visible, the host's own game area takes precedence over the
            // computed one when they differ.
            if (!ativa.Host.AreaDoJogo.IsEmpty && ativa.Host.AreaDoJogo != area && faixaCarregando.Visible)
                area = ativa.Host.AreaDoJogo;
        }
        var regiao = recortar && !area.IsEmpty ? area : Rectangle.Empty;
        if (regiao != regiaoAtual)
        {
            regiaoAtual = regiao;
            // Regions assigned here are disposed once they are replaced.
            var antiga = faixaCarregando.Region;
            faixaCarregando.Region = regiao.IsEmpty ? null : new Region(regiao);
            antiga?.Dispose();
        }
        // Page-unit values divide pixels by Escala × Zoom, while the janela values stay in pixels.
        // Example: a panel top of 66, an area top of 10 and an escala of 1.5 give top (66 + 10) /
        // 1.5 ≈ 50.67.
        double escala = Escala * Zoom;
        object layout = new {
            ativo = recortar && !area.IsEmpty,
            left = (faixaCarregando.Left + area.X) / escala,
            top = (faixaCarregando.Top + area.Y) / escala,
            width = area.Width / escala,
            height = area.Height / escala,
            janela = new {
                x = faixaCarregando.Left + area.X,
                y = faixaCarregando.Top + area.Y,
                largura = area.Width,
                altura = area.Height
            },
            escala = Escala * Zoom,
            escalaConteudo = Config.EscalaConteudo,
            palco = Config.PalcoAutomatico,
            modelo = Config.Palco ? StringTable.FM() : StringTable.Fl(),
            tabelasLaterais = SimplesTabelas,
            regua = Config.Palco || SimplesRegua
        };
        // The layout is compared as JSON text, so only a real change is sent.
        string json = JsonSerializer.Serialize(layout);
        if (json != ultimoLayoutEnviado && paginaPronta)
        {
            ultimoLayoutEnviado = json;
            Enviar(StringTable.FM(), layout);
        }
    }

    /// <summary>Posiciona a régua e as tabelas sobre o jogo ativo, ou as esconde.</summary>
    void AtualizarRegua()
    {
        if (regua == null || sessoes == null) return;
        // The panel clip and the layout message are refreshed on every ruler update.
        AtualizarRegiaoDoPainel();
        var ativa = sessoes.FindById(abaAtiva);
        // The ruler shows only outside Palco mode, with tables or the ruler enabled, and with the
        // active session playing in a host. The window must also be visible and not minimized, and
        // either no modal is open or the modal supplied its bounds.
        bool mostrar = !Config.Palco
            && (Config.Tabelas.Count > 0 || Config.Regua)
            && ativa?.Host != null && ativa.Estado == DravoLin.EstadoSessao.Jogando
            && Visible && WindowState != FormWindowState.Minimized
            && (!modalAberto || !areaModal.IsEmpty);
        var area = mostrar ? ativa!.Host!.AreaDoJogo : Rectangle.Empty;
        if (!mostrar || area.IsEmpty)
        {
            regua.Hide();
            return;
        }
        // The game area is converted from panel coordinates to screen coordinates.
        var naTela = new Rectangle(faixaCarregando.PointToScreen(new Point(area.X, area.Y)), area.Size);
        var recorte = Rectangle.Empty;
        if (!areaModal.IsEmpty)
        {
            double escala = Escala * Zoom;
            var origem = PointToScreen(Point.Empty);
            // The modal rectangle is converted from page units to screen pixels with a 2-pixel
            // margin. Example: modal (100, 50, 300, 200), escala 1.5 and client origin (500, 300)
            // give (648, 373, 454, 304).
            recorte = new Rectangle(origem.X + (int)Math.Floor(areaModal.X * escala) - 2, origem.Y + (int)Math.Floor(areaModal.Y * escala) - 2,
                (int)Math.Ceiling(areaModal.Width * escala) + 4, (int)Math.Ceiling(areaModal.Height * escala) + 4);
        }
        regua.Show(naTela, Bounds, Config, recorte, (float)Escala);
    }

    void SalvarSeMudou(bool mudou)
    {
        // Change callback handed to RulerOverlay; only a reported change saves the settings and
        // pushes them to the page.
        if (!mudou) return;
        Config.Save();
        Enviar(StringTable.FB(), ConfigParaPagina());
    }

    /// <summary>Captura a janela do jogo ativo em JPEG para a página usar como fundo enquanto um modal está aberto.</summary>
    object? CapturarJogo()
    {
        var ativa = sessoes.FindById(abaAtiva);
        // Returns null unless the active session has a host and a live game window and the panel
        // is shown.
        if (ativa?.Host == null || ativa.Janela == IntPtr.Zero || !faixaCarregando.Visible || !NativeMethods.IsWindow(ativa.Janela)) return null;
        try
        {
            var area = ativa.Host.AreaDoJogo;
            if (area.Width <= 0 || area.Height <= 0) return null;
            using var imagem = new Bitmap(area.Width, area.Height);
            using (var grafico = Graphics.FromImage(imagem))
            {
                IntPtr hdc = grafico.GetHdc();
                // Flags 3 combine PW_CLIENTONLY and PW_RENDERFULLCONTENT: only the client area is
                // drawn, including content Windows composes separately.
                try { PrintWindow(ativa.Janela, hdc, 3u); }
                finally { grafico.ReleaseHdc(hdc); }
            }
            using var fluxo = new MemoryStream();
            // JPEG at quality 92. The bitmap, stream and parameters are disposed by their using
            // declarations when the method returns.
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parametros = new EncoderParameters(1);
            parametros.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
            imagem.Save(fluxo, codec, parametros);
            double escala = Escala * Zoom;
            // The image is returned as the StringTable.Fm() prefix followed by base64 text, with
            // its position in page units.
            return new {
                imagem = StringTable.Fm() + Convert.ToBase64String(fluxo.ToArray()),
                left = (faixaCarregando.Left + area.X) / escala,
                top = (faixaCarregando.Top + area.Y) / escala,
                width = area.Width / escala,
                height = area.Height / escala
            };
        }
        catch (Exception e)
        {
            Log.LogWarning(StringTable.FN() + e.Message);
            return null;
        }
    }

    /// <summary>Aplica as configurações vindas da página; chaves de estado interno ficam protegidas.</summary>
    void AplicarConfiguracoes(JsonObject dados)
    {
        // Works on a clone so the live settings stay unchanged until everything is applied, and
        // keeps a second clone for comparison afterwards.
        var anteriores = Config.Clone();
        var novas = Config.Clone();
        // Maps each JSON name declared by a JsonPropertyName attribute to its property. Properties
        // without that attribute cannot be set from the page.
        var propriedades = typeof(UserSettings).GetProperties()
            .Select(p => (Propriedade: p, Nome: p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), false).Cast<JsonPropertyNameAttribute>().FirstOrDefault()?.Name))
            .Where(x => x.Nome != null)
            .ToDictionary(x => x.Nome!, x => x.Propriedade);
        string[] protegidas = [StringTable.Fn(), StringTable.ek(), StringTable.FO(), StringTable.Fo(), StringTable.FP()];
        foreach (var (chave, valor) in dados)
        {
            // Unknown keys, protected keys and null values are skipped. Each value is deserialized
            // to the property's type, and a bad value skips only that key.
            if (!propriedades.TryGetValue(chave, out var propriedade) || protegidas.Contains(chave) || valor == null) continue;
            try
            {
                propriedade.SetValue(novas, JsonSerializer.Deserialize(valor, propriedade.PropertyType));
            }
            catch (Exception e) { Log.LogWarning(StringTable.Fp() + chave + StringTable.FQ() + e.Message); }
        }
        // Internal fields are copied back from the live settings, whatever the page sent.
        novas.ContaAtiva = Config.ContaAtiva;
        novas.Janela = Config.Janela;
        novas.Redes = Config.Redes;
        novas.AvisouBandeja = Config.AvisouBandeja;
        // An explicit change of stage resolution or content scale counts as a manual choice. If
        // automatic stage was on before and still is, it is turned off, so the automatic pick
        // below does not overwrite the user's values.
        bool perfilManual = dados.ContainsKey(StringTable.Fq()) && (string?)dados[StringTable.Fq()] != anteriores.PalcoResolucao
            || dados.ContainsKey(StringTable.FR()) && (int?)dados[StringTable.FR()] != anteriores.EscalaConteudo;
        if (novas.PalcoAutomatico && anteriores.PalcoAutomatico && perfilManual) novas.PalcoAutomatico = false;
        // Normalize runs before the automatic profile is applied.
        novas.Normalize();
        AplicarPerfilAutomaticoSeNecessario(novas);
        // Turning Palco on with no tables selected fills in a default table list.
        if (!anteriores.Palco && novas.Palco && novas.Tabelas.Count == 0)
            novas.Tabelas = new List<int> { 20, 30, 50, 65 };
        Config = novas;
        Config.Save();
        // Changes that affect window size trigger a resize, and newly enabling automatic stage
        // counts as one.
        bool layoutMudou = anteriores.EscalaInterface != Config.EscalaInterface || anteriores.Compacto != Config.Compacto ||
            anteriores.BarraStatus != Config.BarraStatus || anteriores.Resolucao != Config.Resolucao ||
            anteriores.ModoPalco != Config.ModoPalco || anteriores.PalcoResolucao != Config.PalcoResolucao ||
            Config.PalcoAutomatico && !anteriores.PalcoAutomatico;
        if (anteriores.ModoPalco != Config.ModoPalco)
        {
            string mensagem = !Config.ModoPalco
                ? StringTable.Fr()
                : StringTable.FS() + Config.PalcoResolucao + StringTable.FA() + Config.EscalaConteudo + StringTable.Ez();
            Log.LogInfo(mensagem);
            // Toggling stage mode clears the monitor key and leaves the maximized state, so the
            // profile and size are recomputed. Turning stage mode on maximizes again after the
            // resize below.
            chavePerfilPalco = null;
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
        }
        if (anteriores.EscalaInterface != Config.EscalaInterface && palco.CoreWebView2 != null)
            palco.ZoomFactor = Zoom;
        // Hosts receive the new values before the window is resized. Their children are refreshed
        // after the resize, when the final size is known.
        foreach (var sessao in sessoes.Lista)
        {
            if (sessao.Host == null) continue;
            sessao.Host.Preencher = Config.Preencher;
            sessao.Host.Mesa = Config.MostrarMesa;
            sessao.Host.Resolucao = ResolucaoDaInterface();
            sessao.Host.Conteudo = Config.Conteudo;
            sessao.Host.PalcoAuto = Config.ModoPalco && Config.PalcoAutomatico;
            AplicarReservas(sessao.Host);
            sessao.Host.Invalidate();
        }
        if (layoutMudou) AplicarTamanhoDaJanelaPorPreferencia();
        if (anteriores.ModoPalco != Config.ModoPalco && Config.ModoPalco)
            WindowState = FormWindowState.Maximized;
        foreach (var sessao in sessoes.Lista)
        {
            if (sessao.Host == null) continue;
            sessao.Host.RefreshChild(true);
            sessoes.SyncScale(sessao);
        }
        var comandos = new List<string>();
        // Only changes to quality, fps and background reduction are sent to running sessions,
        // together in one broadcast.
        if (anteriores.Qualidade != Config.Qualidade) comandos.Add(StringTable.Fs() + Config.Qualidade);
        if (anteriores.Fps != Config.Fps) comandos.Add(StringTable.FT() + Config.Fps.ToString());
        if (anteriores.ReduzirFundo != Config.ReduzirFundo) comandos.Add(StringTable.Ft() + (Config.ReduzirFundo ? StringTable.BK() : StringTable.Bm()));
        if (comandos.Count > 0) sessoes.BroadcastCommand(comandos.ToArray());
        AgendarAtualizacao();
        sessoes.SyncMuteState();
        sessoes.ApplyProcessPriorities();
        AtualizarRegua();
        Enviar(StringTable.Bi(), EstadoDasAbas());
    }

    void AbrirLink(string? chave, JsonObject dados)
    {
        // Each known key appends a StringTable path to motor.Base, and one key also inserts the
        // area id, defaulting to 1. Any other key is looked up in the saved networks. Every URL
        // still passes AbrirExterno's scheme check.
        string raiz = motor.Base;
        string? url;
        if (chave == StringTable.FU()) url = raiz;
        else if (chave == StringTable.Fu()) url = raiz + StringTable.FZ();
        else if (chave == StringTable.Fv()) url = raiz + StringTable.Fz();
        else if (chave == StringTable.FW()) url = raiz + StringTable.fA();
        else if (chave == StringTable.Fw()) url = raiz + StringTable.fa();
        else if (chave == StringTable.FV()) url = raiz + StringTable.FV();
        else if (chave == StringTable.FX()) url = raiz + StringTable.fB();
        else if (chave == StringTable.FY()) url = raiz + StringTable.fb();
        else if (chave == StringTable.Fx()) url = raiz + StringTable.fC();
        else if (chave == StringTable.Fy())
            url = raiz + StringTable.fc() + ((int?)dados[StringTable.du()]).GetValueOrDefault(1) + StringTable.fD();
        else
            url = Config.Redes.TryGetValue(chave ?? StringTable.y(), out var rede) ? rede : null;
        if (url != null) AbrirExterno(url);
    }

    void ComandoDeJanela(string? acao, string? direcao)
    {
        // Handles minimize, maximize toggle, close through TratarFechamento without forcing,
        // caption drag, border resize, and resize to the preferred size.
        if (acao == StringTable.Ce())
        {
            WindowState = FormWindowState.Minimized;
            return;
        }
        if (acao == StringTable.fd())
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            return;
        }
        if (acao == StringTable.CF())
        {
            TratarFechamento(false);
            return;
        }
        if (acao == StringTable.fE())
        {
            RedimensionarAncorado(HTCAPTION);
            return;
        }
        if (acao == StringTable.fe())
        {
            int codigo;
            // Codes are Win32 hit-test values: 10 left, 11 right, 12 top, 15 bottom, and 13, 14,
            // 16 and 17 the corners. An unknown direction does nothing.
            if (direcao == "w") codigo = 10;
            else if (direcao == "e") codigo = 11;
            else if (direcao == "n") codigo = 12;
            else if (direcao == "s") codigo = 15;
            else if (direcao == StringTable.fG()) codigo = 13;
            else if (direcao == StringTable.ff()) codigo = 14;
            else if (direcao == StringTable.fH()) codigo = 16;
            else if (direcao == StringTable.fg()) codigo = 17;
            else codigo = 0;
            if (codigo != 0) RedimensionarAncorado(codigo);
            return;
        }
        if (acao == StringTable.fF())
        {
            // The preferred size applies only in the normal state, so a maximized window is
            // restored first.
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            AplicarTamanhoDaJanelaPorPreferencia();
        }
    }

    async Task<object?> AbrirPastaAsync(string? comando)
    {
        if (comando == StringTable.Gs())
        {
            // The logs folder is created if missing and then opened with the shell.
            Directory.CreateDirectory(AppPaths.PastaLogs);
            Process.Start(new ProcessStartInfo(AppPaths.PastaLogs) { UseShellExecute = true });
            return null;
        }
        if (comando == StringTable.GT())
        {
            // Verification and update refuse to run with open sessions. The reply carries the scan
            // result, the count of changed files, the version, the source and the update result.
            if (sessoes.Abertas > 0) throw new ApiException(StringTable.GU(), 0, -1);
            string? alerta = await Task.Run(() => IntegrityChecker.ScanProcesses());
            var alterados = await Task.Run(() => IntegrityChecker.LoadChangedFiles());
            // Progress<T> posts reports to the synchronization context captured here, so
            // EnviarProgresso runs on the form's thread.
            string resultado = await ambiente.AtualizarAsync(new Progress<DownloadProgress>(EnviarProgresso), CancellationToken.None);
            Enviar(StringTable.Gu(), EstadoIntegridade());
            return new { alerta, alterados = alterados.Count, versao = ambiente.Versao, origem = ambiente.Origem, resultado };
        }
        if (comando == StringTable.Gt())
        {
            // Cleaning also refuses to run with open sessions. Each folder's size is added before
            // it is deleted, so the total counts bytes found even if a deletion then fails.
            // Example: 5,242,880 bytes is reported as 5.0 MB.
            if (sessoes.Abertas > 0) throw new ApiException(StringTable.GV(), 0, -1);
            long total = 0L;
            foreach (string pasta in Directory.Exists(AppPaths.PastaCopiasJogo) ? Directory.GetDirectories(AppPaths.PastaCopiasJogo, StringTable.Gv()) : Array.Empty<string>())
            {
                total += TamanhoDaPasta(pasta);
                ApagarPasta(pasta);
            }
            // Also deletes a cache folder inside each matching profile folder under the user's
            // roaming application data.
            foreach (string perfil in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GW()))
            {
                string cache = Path.Combine(perfil, StringTable.Gw(), StringTable.GX());
                if (Directory.Exists(cache))
                {
                    total += TamanhoDaPasta(cache);
                    ApagarPasta(cache);
                }
            }
            Log.LogInfo(StringTable.Gx() + (total / 1048576d).ToString(StringTable.bz()) + StringTable.CC());
            return new { liberadoMb = Math.Round(total / 1048576d, 1) };
        }
        return null;
    }

    static long TamanhoDaPasta(string pasta)
    {
        try
        {
            // Sums the sizes of all files below the folder. Any error makes the whole folder count
            // as 0.
            return Directory.EnumerateFiles(pasta, StringTable.aM(), SearchOption.AllDirectories).Sum(arquivo => new FileInfo(arquivo).Length);
        }
        catch
        {
            return 0L;
        }
    }

    static void ApagarPasta(string pasta)
    {
        try
        {
            // Failures are logged and skipped, so one locked folder does not stop the others.
            Directory.Delete(pasta, true);
        }
        catch (Exception e) { Log.LogWarning(StringTable.fh() + pasta + StringTable.w() + e.Message); }
    }

    async Task<object?> ExecutarAtualizacaoAsync(string? comando)
    {
        if (comando == StringTable.Gf())
        {
            try
            {
                // Without an installed copy or a fallback URL, the check reports only the current
                // version.
                if (!atualizador.Instalado || opcoes.FallbackUrl == null)
                    return new { estado = StringTable.Cm(), atual = AppPaths.VersaoTexto };
                // A prepared update is also pushed as an event, so the page sees it outside this
                // request's reply.
                if (await atualizador.TryPrepareUpdateAsync())
                {
                    var pronta = new { estado = StringTable.GH(), versao = atualizador.VersaoNova, pacote = atualizador.VersaoPacote };
                    Enviar(StringTable.BM(), pronta);
                    return pronta;
                }
                return new { estado = StringTable.Gh(), atual = atualizador.VersaoPacote };
            }
            catch (Exception e)
            {
                Log.LogWarning(StringTable.GI() + e.Message);
                return new { estado = StringTable.eG(), erro = StringTable.Gi() };
            }
        }
        if (comando == StringTable.GG())
        {
            // Downloads refuse to start with open sessions. Any running download is cancelled
            // before a new token source replaces it.
            if (sessoes.Abertas > 0) throw new ApiException(StringTable.GJ(), 0, -1);
            cancelarDownload?.Cancel();
            cancelarDownload = new CancellationTokenSource();
            try
            {
                Enviar(StringTable.BM(), new { estado = StringTable.aP(), progresso = 0d, versao = atualizador.VersaoNova });
                await atualizador.DownloadUpdateAsync(ReportarDownload, cancelarDownload.Token);
                Enviar(StringTable.BM(), new { estado = StringTable.Gj(), nova = atualizador.VersaoNova });
                // After a short pause, geometry, settings and accounts are saved, and saindo is
                // set before ApplyUpdate, so OnFormClosing no longer intercepts a close.
                await Task.Delay(600);
                SalvarGeometriaAtual();
                Config.Save();
                contas.Save();
                saindo = true;
                atualizador.ApplyUpdate();
                return new { estado = StringTable.Gj() };
            }
            catch (OperationCanceledException)
            {
                // Cancellation reports a cancelled state and leaves saindo unchanged.
                return new { estado = StringTable.GK() };
            }
            catch (Exception e)
            {
                // Any other failure clears saindo so the window can be closed normally again. The
                // failure is pushed as an event and also returned.
                saindo = false;
                Log.LogError(StringTable.Gk(), e);
                var falha = new { estado = StringTable.eG(), erro = StringTable.GL() };
                Enviar(StringTable.BM(), falha);
                return falha;
            }
        }
        if (comando == StringTable.Gg())
        {
            // Signals the running download's token, if any, and reports the cancelled state at
            // once.
            cancelarDownload?.Cancel();
            return new { estado = StringTable.GK() };
        }
        return null;
    }

    void FocarJogoAtivo()
    {
        SessionManager.ForceForeground(sessoes.FindById(abaAtiva));
    }

    void AoMudarAreaDeTrabalho()
    {
        // Clearing the key forces the profile check. In stage mode, a window in the normal state
        // is also resized to the new work area.
        chavePerfilPalco = null;
        AplicarPerfilDeExibicaoSeMudou();
        if (Config.ModoPalco && WindowState == FormWindowState.Normal)
            AplicarTamanhoDaJanelaPorPreferencia();
    }

    void AoAbrirPelaBandeja(object? sender, EventArgs e)
    {
        ShowAndActivate();
    }

    void AoSairPelaBandeja(object? sender, EventArgs e)
    {
        ShowAndActivate();
        // A tray exit shows the window first, so the open-sessions prompt is visible if sessions
        // block the exit.
        TratarFechamento(true);
    }

    void EnviarProgresso(DownloadProgress progresso)
    {
        Enviar(StringTable.fI(), new { texto = progresso.Texto, fracao = progresso.Fracao });
    }

    void ReportarDownload(int porcentagem)
    {
        // BeginInvoke moves the event onto the form's thread, whichever thread reports the
        // percentage. For example, 45 becomes progresso 0.45.
        BeginInvoke(new Action(() =>
            Enviar(StringTable.BM(), new { estado = StringTable.aP(), progresso = porcentagem / 100d, versao = atualizador.VersaoNova })));
    }

    /// <summary>
    /// Same layout as the Win32 POINT: two 32-bit integers.
    /// </summary>
    struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Same field order as Win32 MINMAXINFO: reserved, maximized size, maximized position, minimum
    /// tracking size and maximum tracking size. The default sequential layout lets WndProc read and
    /// write it with Marshal.
    /// </summary>
    struct NativeMinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }
}
