using App.Resources;

namespace Launcher;

/// <summary>Painel de uma aba: hospeda a janela do jogo e a posiciona na área calculada.</summary>
internal sealed class GameHostPanel : Panel
{
    private nint janela;
    private string? escalaAvisada;
    private double escalaAtualAvisada;
    private bool mesa;

    public bool Preencher { get; set; }

    /// <summary>Cor da mesa em volta do jogo; sem ela o fundo fica preto.</summary>
    public bool Mesa
    {
        get => mesa;
        set { mesa = value; BackColor = value ? Color.FromArgb(7, 10, 22) : Color.Black; }
    }

    /// <summary>Resolução do jogo em pontos de 96 DPI.</summary>
    public Size Resolucao { get; set; }

    /// <summary>Escala do conteúdo: 1.0, ou 0.5 a 0.9 no modo Palco.</summary>
    public double Conteudo { get; set; } = 1.0;

    public bool PalcoAuto { get; set; }

    public int ReservaLados { get; set; }

    public int ReservaBaixo { get; set; }

    /// <summary>
    /// The scale option sent to the game: the content scale in percent in stage mode (0.75 gives
    /// "75"), otherwise the same fill or plain value SessionManager uses when there is no host.
    /// </summary>
    public string EscalaDoApp => Conteudo < 1.0
        ? ((int)Math.Round(Conteudo * 100)).ToString()
        : Preencher ? StringTable.bG() : StringTable.bg();

    /// <summary>Pixels físicos por ponto com que o jogo é desenhado.</summary>
    public double EscalaAtual { get; private set; } = 1.0;

    /// <summary>Retângulo do jogo no painel, em pixels físicos; vazio sem janela.</summary>
    public Rectangle AreaDoJogo { get; private set; }

    /// <summary>
    /// Raised after a refresh that changed EscalaDoApp or EscalaAtual, so the owner can send the
    /// new option to the game and the new factor to the page.
    /// </summary>
    public event Action? EscalaMudou;

    public GameHostPanel()
    {
        Mesa = true;
    }

    /// <summary>
    /// The available area is the panel less the side reserve on both sides and the bottom
    /// reserve. The game is its resolution in physical pixels, times the content scale; when fill
    /// is on, or when it does not fit, it is scaled to fit keeping its aspect (fill also scales
    /// up). It is centred horizontally; the automatic stage is centred vertically, the other
    /// modes sit at the top. For example, 854x480 at 144 DPI in a 1600x900 panel without fill is
    /// 1281x720 at x 159, y 0, and escala is 1.5.
    /// </summary>
    public static Rectangle ComputeGameArea(Size panel, int dpi, bool preencher, Size resolucao, double conteudo,
        out double escala, bool palcoAuto, int reservaLados, int reservaBaixo)
    {
        double fator = dpi / 96.0;
        int lados = (int)Math.Round(reservaLados * fator);
        int largura = Math.Max(0, panel.Width - 2 * lados);
        int altura = Math.Max(0, panel.Height - (int)Math.Round(reservaBaixo * fator));
        escala = fator * conteudo;
        if (preencher || resolucao.Width * escala > largura || resolucao.Height * escala > altura)
            escala = Math.Min(largura / (double)resolucao.Width, altura / (double)resolucao.Height);
        int w = (int)Math.Round(resolucao.Width * escala);
        int h = (int)Math.Round(resolucao.Height * escala);
        return new Rectangle(lados + (largura - w) / 2, palcoAuto ? (altura - h) / 2 : 0, w, h);
    }

    /// <summary>Recalcula a área e move a janela do jogo quando ela mudou ou quando forçado.</summary>
    public void RefreshChild(bool force)
    {
        var area = ComputeGameArea(ClientSize, DeviceDpi, Preencher, Resolucao, Conteudo, out double escala,
            PalcoAuto, ReservaLados, ReservaBaixo);
        EscalaAtual = escala;
        if (janela != 0 && (force || area != AreaDoJogo))
        {
            AreaDoJogo = area;
            // No z-order change and no activation; frame-changed applies the child style.
            NativeMethods.SetWindowPos(janela, IntPtr.Zero, area.X, area.Y, area.Width, area.Height,
                NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate | NativeMethods.SwpFrameChanged);
        }
        string texto = EscalaDoApp;
        if (texto == escalaAvisada && escala == escalaAtualAvisada) return;
        escalaAvisada = texto;
        escalaAtualAvisada = escala;
        EscalaMudou?.Invoke();
    }

    /// <summary>Embute a janela do jogo neste painel como filha.</summary>
    public void EmbedWindow(nint window)
    {
        janela = window;
        NativeMethods.SetParent(window, Handle);
        NativeMethods.SetWindowStyle(window,
            (NativeMethods.GetWindowStyle(window) | NativeMethods.WsChild) & ~(NativeMethods.WsPopup | NativeMethods.WsCaption));
        RefreshChild(true);
        NativeMethods.ShowWindow(window, NativeMethods.SwShowNoActivate);
    }

    /// <summary>Esconde uma janela solta da outra classe do jogo para ela não flutuar sobre o launcher.</summary>
    public void HideLooseWindow(nint window)
    {
        NativeMethods.ShowWindow(window, NativeMethods.SwHide);
    }

    /// <summary>
    /// Called on every window check while the game window lives. A window that lost its parent,
    /// for example after the game recreated its frame, is embedded again.
    /// </summary>
    public void CheckWindow(bool force)
    {
        if (janela == 0) return;
        if (NativeMethods.GetParent(janela) != Handle) EmbedWindow(janela);
        else RefreshChild(force);
    }

    /// <summary>Solta a janela do jogo (ela fechou ou a sessão saiu do jogo).</summary>
    public void ReleaseWindow()
    {
        janela = 0;
        AreaDoJogo = Rectangle.Empty;
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        RefreshChild(false);
    }
}
