/*
 * Holds the launcher's user settings as a JSON-mapped object. Load reads and normalizes the config
 * file, or builds defaults when the file is missing or unreadable. Normalize migrates older files
 * step by step using the Layout number, then forces every field into its allowed set or range.
 * Save writes the current object back. Clone copies it through the same serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher;

internal sealed class UserSettings
{
    /// <summary>
    /// Default ruler height. Normalize also uses it to replace the old value 24 when upgrading
    /// files below layout 3.
    /// </summary>
    public const int DefaultRulerY = 564;
    public const int MaxRulerY = 580;
    public const int MaxRulerX = 900;

    /// <summary>
    /// Shared by Load, Save and Clone, so all three read and write the same indented JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpcoes = new() { WriteIndented = true };
    /// <summary>
    /// Allowed stage sizes. Normalize resets PalcoResolucao to 1920x1080 when the saved value is
    /// not in this list.
    /// </summary>
    public static readonly string[] stagePresets = { "854x480", "960x540", "1024x576", "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1080", "2560x1440", "2880x1620", "3200x1800", "3840x2160" };
    public static readonly int[] contentScales = { 50, 55, 60, 65, 70, 75, 80, 85, 90 };
    /// <summary>
    /// Allowed window sizes, a subset of stagePresets. Normalize resets any other Resolucao to
    /// 854x480.
    /// </summary>
    public static readonly string[] resolutions = { "854x480", "960x540", "1024x576", "1366x768" };
    public static readonly string[] stageScenes = { "Carregar", "Selecionar", "Versus" };
    [JsonPropertyName("qualidade")] public string Qualidade { get; set; } = "low";
    [JsonPropertyName("mudo")] public bool Mudo { get; set; }
    [JsonPropertyName("mudoEscopo")] public string MudoEscopo { get; set; } = "tela";
    [JsonPropertyName("preencher")] public bool Preencher { get; set; }
    [JsonPropertyName("resolucao")] public string Resolucao { get; set; } = "854x480";
    [JsonPropertyName("modoPalco")] public bool ModoPalco { get; set; }
    [JsonPropertyName("palcoResolucao")] public string PalcoResolucao { get; set; } = "1920x1080";
    [JsonPropertyName("escalaConteudo")] public int EscalaConteudo { get; set; } = 50;
    [JsonPropertyName("palcoAutomatico")] public bool PalcoAutomatico { get; set; } = true;
    [JsonPropertyName("palcoCena")] public string PalcoCena { get; set; } = "Carregar";
    [JsonPropertyName("palcoAnimacoes")] public bool PalcoAnimacoes { get; set; } = true;
    [JsonPropertyName("mostrarMesa")] public bool MostrarMesa { get; set; } = true;
    [JsonPropertyName("focoAutomatico")] public bool FocoAutomatico { get; set; } = true;
    [JsonPropertyName("reduzirFundo")] public bool ReduzirFundo { get; set; } = true;
    [JsonPropertyName("fps")] public int Fps { get; set; } = 30;
    [JsonPropertyName("barraStatus")] public bool BarraStatus { get; set; } = true;
    [JsonPropertyName("compacto")] public bool Compacto { get; set; }
    [JsonPropertyName("escalaInterface")] public int EscalaInterface { get; set; } = 100;
    [JsonPropertyName("animacoes")] public bool Animacoes { get; set; } = true;
    [JsonPropertyName("tabelas")] public List<int> Tabelas { get; set; } = new();
    [JsonPropertyName("tabelaPrecisao")] public bool TabelaPrecisao { get; set; } = true;
    [JsonPropertyName("regua")] public bool Regua { get; set; }
    [JsonPropertyName("reguaY")] public int ReguaY { get; set; } = DefaultRulerY;
    [JsonPropertyName("reguaX")] public int ReguaX { get; set; }
    [JsonPropertyName("reguaEstilo")] public RulerStyle ReguaEstilo { get; set; } = new();
    [JsonPropertyName("iniciarMinimizado")] public bool IniciarMinimizado { get; set; }
    [JsonPropertyName("fecharParaBandeja")] public bool FecharParaBandeja { get; set; } = true;
    [JsonPropertyName("atualizacaoAutomatica")] public bool AtualizacaoAutomatica { get; set; } = true;
    [JsonPropertyName("limparCacheAoSair")] public bool LimparCacheAoSair { get; set; }
    [JsonPropertyName("contaAtiva")] public string? ContaAtiva { get; set; }
    [JsonPropertyName("janela")] public WindowPlacement? Janela { get; set; }
    [JsonPropertyName("avisouBandeja")] public bool AvisouBandeja { get; set; }
    /// <summary>
    /// Schema number of the saved file. Normalize runs each migration whose threshold is above it
    /// and then raises it to at least 5, so each migration runs once per file.
    /// </summary>
    [JsonPropertyName("layout")] public int Layout { get; set; }
    [JsonPropertyName("redes")] public Dictionary<string, string> Redes { get; set; } = new();

    [JsonIgnore]
    public bool Palco => ModoPalco;

    [JsonIgnore]
    public double Conteudo => ModoPalco ? EscalaConteudo / 100.0 : 1.0;

    /// <summary>
    /// A missing file, a read or parse exception, or a file containing JSON null all fall through
    /// to a fresh default object. Exceptions are logged and not rethrown. Both return paths pass
    /// through Normalize.
    /// </summary>
    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.ArquivoConfig))
            {
                var cfg = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(AppPaths.ArquivoConfig), JsonOpcoes);
                if (cfg != null)
                {
                    cfg.Normalize();
                    return cfg;
                }
            }
        }
        catch (Exception ex) { Log.LogError("Config.Carregar", ex); }

        var novo = new UserSettings();
        novo.Normalize();
        return novo;
    }

    public void Normalize()
    {
        if (Qualidade != "alocado") Qualidade = "low";
        if (MudoEscopo != "tela") MudoEscopo = "tela";

        // Uses the Layout value as loaded, before the steps below raise it. For example, a file
        // with scale 70 and Resolucao "1920x1080" becomes stage mode at 1920x1080, with the window
        // reset to 854x480.
        if (Layout < 4)
        {
            if (EscalaConteudo is > 0 and < 100 && !resolutions.Contains(Resolucao))
            {
                ModoPalco = true;
                PalcoResolucao = Resolucao;
                Resolucao = "854x480";
            }
            if (EscalaConteudo >= 100)
            {
                EscalaConteudo = 50;
                PalcoAutomatico = true;
            }
        }

        if (!resolutions.Contains(Resolucao)) Resolucao = "854x480";
        if (!stagePresets.Contains(PalcoResolucao)) PalcoResolucao = "1920x1080";
        if (!contentScales.Contains(EscalaConteudo)) EscalaConteudo = 50;
        if (!stageScenes.Contains(PalcoCena)) PalcoCena = "Carregar";
        // Non-positive values become 30 before clamping. For example, 0 gives 30, 45 stays 45, and
        // 144 gives 60.
        Fps = Math.Clamp(Fps <= 0 ? 30 : Fps, 30, 60);
        // Only the four listed interface scales survive. Any other value becomes 100.
        EscalaInterface = EscalaInterface is 90 or 100 or 110 or 125 ? EscalaInterface : 100;
        Redes ??= new();

        if (Layout < 2)
        {
            // Files below layout 2 drop their saved window placement, so the window opens with no
            // stored position.
            Janela = null;
            Layout = 2;
        }
        if (Layout < 3)
        {
            if (ReguaY == 24) ReguaY = DefaultRulerY;
            Layout = 3;
        }
        // A file loaded at layout 0 to 3 also reaches this step, because the steps above only
        // raise Layout to 3.
        if (Layout < 5)
        {
            ReguaEstilo ??= new();
            // Rewrites a case-only variant to the constant's exact spelling. For example,
            // "#3f7cf5" becomes "#3F7CF5".
            if (string.Equals(ReguaEstilo.Cor, RulerStyle.AccentColor, StringComparison.OrdinalIgnoreCase))
                ReguaEstilo.Cor = RulerStyle.AccentColor;
            // Moving to layout 5 puts the window size, fill, table and automatic stage back to
            // their defaults once; later loads keep the saved choices.
            Resolucao = "854x480";
            Preencher = false;
            MostrarMesa = true;
            PalcoAutomatico = true;
        }

        Layout = Math.Max(Layout, 5);
        // Keeps only ids that ValueTables.HasTable accepts, removes duplicates and sorts them. For
        // example, [3, 1, 3] becomes [1, 3] when both ids are accepted. A null list becomes empty.
        Tabelas = (Tabelas ?? new()).Where(ValueTables.HasTable).Distinct().OrderBy(aba => aba).ToList();
        ReguaY = Math.Clamp(ReguaY, 0, MaxRulerY);
        ReguaX = Math.Clamp(ReguaX, 0, MaxRulerX);
        ReguaEstilo ??= new();
        ReguaEstilo.NormalizeValues();
    }

    public (int Largura, int Altura) GetResolutionSize()
    {
        // Uses the stage size in stage mode, otherwise the window size. After Normalize both come
        // from the preset lists, so "1920x1080" parses to (1920, 1080).
        var partes = (ModoPalco ? PalcoResolucao : Resolucao).Split('x');
        return (int.Parse(partes[0]), int.Parse(partes[1]));
    }

    /// <summary>
    /// Deep-copies every serialized property through a JSON round trip. The JsonIgnore members are
    /// computed, so they follow the copied values.
    /// </summary>
    public UserSettings Clone() => JsonSerializer.Deserialize<UserSettings>(JsonSerializer.Serialize(this, JsonOpcoes), JsonOpcoes)!;

    // Grava em um arquivo temporário e só substitui ao final: desligar o PC no meio da
    // escrita não apaga a configuração antiga inteira.
    public void Save()
    {
        try
        {
            // Creates the settings folder on first save. Errors here or below are only logged, so
            // callers are not told the save failed.
            Directory.CreateDirectory(AppPaths.Roaming);
            var temporario = AppPaths.ArquivoConfig + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(this, JsonOpcoes));
            // Overwriting replaces an existing config file in a single move after the temporary
            // file has been fully written.
            File.Move(temporario, AppPaths.ArquivoConfig, overwrite: true);
        }
        catch (Exception ex) { Log.LogError("Config.Salvar", ex); }
    }

    /// <summary>
    /// Saved window position, size, maximized state and DPI. Normalize clears it when upgrading
    /// from below layout 2.
    /// </summary>
    public sealed class WindowPlacement
    {
        [JsonPropertyName("x")] public int X { get; set; }
        [JsonPropertyName("y")] public int Y { get; set; }
        [JsonPropertyName("largura")] public int Largura { get; set; }
        [JsonPropertyName("altura")] public int Altura { get; set; }
        [JsonPropertyName("maximizada")] public bool Maximizada { get; set; }
        /// <summary>
        /// 96 is the standard Windows DPI at 100% scaling.
        /// </summary>
        [JsonPropertyName("dpi")] public int Dpi { get; set; } = 96;
    }

    // Cor em "#RRGGBB", escala da fonte, opacidade, espessura da linha e passo das
    // marcas (0.25, 0.5 ou 1).
    public sealed class RulerStyle
    {
        public const string AccentColor = "#3F7CF5";
        [JsonPropertyName("cor")]
        public string Cor { get; set; } = AccentColor;
        [JsonPropertyName("tamanhoFonte")] public double TamanhoFonte { get; set; } = 13;
        [JsonPropertyName("opacidade")] public double Opacidade { get; set; } = 0.85;
        [JsonPropertyName("passo")] public double Passo { get; set; } = 0.5;
        [JsonPropertyName("contorno")] public bool Contorno { get; set; } = true;
        [JsonPropertyName("fundo")] public bool Fundo { get; set; } = true;
        [JsonPropertyName("espessura")] public double Espessura { get; set; } = 1.7;
        [JsonPropertyName("larguraContorno")] public double LarguraContorno { get; set; } = 3;
        [JsonPropertyName("escalaMarcas")] public double EscalaMarcas { get; set; } = 1.2;
        [JsonPropertyName("escalaAutomatica")] public bool EscalaAutomatica { get; set; } = true;
        [JsonPropertyName("negrito")] public bool Negrito { get; set; } = true;
        [JsonPropertyName("rotulosMenores")] public bool RotulosMenores { get; set; }

        /// <summary>
        /// Called at the end of Normalize, so every loaded style ends within these bounds.
        /// </summary>
        public void NormalizeValues()
        {
            // A blank color, or one that fails the pattern check, falls back to the accent color.
            if (string.IsNullOrWhiteSpace(Cor) || !System.Text.RegularExpressions.Regex.IsMatch(Cor, G.P("\x13o\x010~\x06m"))) Cor = AccentColor;
            TamanhoFonte = Math.Clamp(TamanhoFonte, 8, 24);
            Opacidade = Math.Clamp(Opacidade, 0.2, 1);
            // Snaps upward to the nearest allowed step. For example, 0.1 gives 0.25, 0.3 gives
            // 0.5, and 0.7 gives 1.
            Passo = Passo <= 0.25 ? 0.25 : Passo <= 0.5 ? 0.5 : 1;
            Espessura = Math.Clamp(Espessura, 0.5, 5);
            // Zero is allowed, unlike the other sizes, which have positive minimums.
            LarguraContorno = Math.Clamp(LarguraContorno, 0, 8);
            EscalaMarcas = Math.Clamp(EscalaMarcas, 0.5, 3);
        }
    }
}
