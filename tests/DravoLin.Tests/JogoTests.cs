using App.Resources;
using DesktopShell;
using DravoLin;
using Launcher;

namespace DravoLin.Tests;

/// <summary>Play, sessions, settings reaching the game, the overlay, the picture, the window and the tray.</summary>
[Collection("lancador")]
public class JogoTests(Lancador l)
{
    /// <summary>Plays the active account on a server and waits for the given state.</summary>
    internal static GameSession Jogar(Lancador l, int area, EstadoSessao estado = EstadoSessao.Jogando, int segundos = 30)
    {
        var r = l.Pedir(StringTable.gE(), new Dictionary<string, object> { [StringTable.du()] = area });
        Assert.True((bool)r["ok"]!, (string?)r["erro"]);
        string id = (string)r["resultado"]!["id"]!;
        // The newest live MainForm; forms from earlier tests may still be listed, disposed.
        var janela = l.NaUi(() => (MainForm)Application.OpenForms.Cast<System.Windows.Forms.Form>().Last(f => f is MainForm && !f.IsDisposed));
        var sessao = l.NaUi(() => Lancador.Sessoes(janela).FindById(id))!;
        // On timeout the state and message are put in the exception to show where the session
        // stopped.
        try { Lancador.Ate(() => sessao.Estado == estado, segundos); }
        catch (TimeoutException) { throw new TimeoutException(sessao.Estado + " " + sessao.Mensagem); }
        return sessao;
    }

    [Fact]
    public void Jogar_abre_a_aba_embute_a_janela_troca_reconecta_e_fechar_remove_aba_e_chave()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("ana", "ana123", true));
            int marca = Lancador.Marca;
            var sessao = Jogar(l, 1);
            // Each of the three states must have been sent at least once since the mark.
            foreach (var estado in new[] { "abrindo", "carregando", "jogando" })
                Lancador.Evento(marca, StringTable.Bi(), d => (string?)d!["abas"]![0]!["estado"] == estado);
            string chave = sessao.ArquivoChave;
            Assert.True(File.Exists(chave));
            // The game's window must be reparented into the tab's host panel.
            Assert.Equal(l.NaUi(() => sessao.Host.Handle), NativeMethods.GetParent(sessao.Janela));
            Assert.False(sessao.Host.AreaDoJogo.IsEmpty);

            var imagem = l.Pedir(StringTable.gb(), new Dictionary<string, object> { [StringTable.gq()] = true, [StringTable.gR()] = true })["resultado"]!;
            Assert.StartsWith(StringTable.Fm(), (string?)imagem["imagem"]);

            marca = Lancador.Marca;
            // Switching to another tab hides the game's host; switching back shows it again.
            l.Pedir(StringTable.gF(), new Dictionary<string, object> { [StringTable.Gq()] = StringTable.eI() });
            Assert.Equal(StringTable.eI(), (string?)Lancador.Evento(marca, StringTable.Bi())["abaAtiva"]);
            Assert.False(l.NaUi(() => sessao.Host.Visible));
            l.Pedir(StringTable.gF(), new Dictionary<string, object> { [StringTable.Gq()] = sessao.SessionId });
            Assert.True(l.NaUi(() => sessao.Host.Visible));

            // Reconnect ends the game and starts it again from the same copy, in the same tab.
            var (processo, pasta) = (sessao.Processo!.Id, sessao.Pasta);
            l.Pedir(StringTable.gf(), new Dictionary<string, object> { [StringTable.Gq()] = sessao.SessionId });
            Lancador.Ate(() => sessao.Estado == EstadoSessao.Jogando && sessao.Processo?.Id != processo);
            Assert.Equal(pasta, sessao.Pasta);

            marca = Lancador.Marca;
            l.Pedir(StringTable.gc(), new Dictionary<string, object> { [StringTable.Gq()] = sessao.SessionId });
            Lancador.Evento(marca, StringTable.Bi(), d => d!["abas"]!.AsArray().Count == 0, 15);
            // Closing the tab also deletes the session's key file.
            Assert.False(File.Exists(chave));
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Saidas_do_jogo_dao_erro_por_codigo_e_codigo_3_reabre_ate_o_limite()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("bruno", "bruno123", true));
            // Environment variables set here are inherited by the game process started afterwards.
            // Exit code 2 must give its own error.
            Environment.SetEnvironmentVariable("DD1_SAIDA", "2");
            var sessao = Jogar(l, 1, EstadoSessao.Erro);
            Assert.Equal(StringTable.DN(), sessao.Mensagem);

            // Exit code 3 reopens the game; after 6 reconnects the session ends in error.
            Environment.SetEnvironmentVariable("DD1_SAIDA", "3");
            l.Pedir(StringTable.gB(), new Dictionary<string, object> { [StringTable.Gq()] = sessao.SessionId });
            Lancador.Ate(() => sessao.Estado == EstadoSessao.Erro && sessao.Mensagem == StringTable.Dl(), 90);
            Assert.Equal(6, sessao.Reconexoes.Count);
        }
        finally
        {
            // Cleared so later tests start the game normally.
            Environment.SetEnvironmentVariable("DD1_SAIDA", null);
            l.Fechar(janela);
        }
    }

    [Fact]
    public void Jogo_sem_janela_em_60_segundos_e_fechado_com_erro()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("caio", "caio123", true));
            // 80 s leaves room past the 60 s limit the test checks.
            Environment.SetEnvironmentVariable("DD1_SEM_JANELA", "1");
            var sessao = Jogar(l, 2, EstadoSessao.Erro, 80);
            Assert.Equal(StringTable.DK(), sessao.Mensagem);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DD1_SEM_JANELA", null);
            l.Fechar(janela);
        }
    }

    [Fact]
    public void Configuracoes_chegam_ao_jogo_sao_salvas_e_reiniciadas_e_reparo_espera_as_sessoes()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("ana", "ana123", true));
            var sessao = Jogar(l, 1);
            string opcoes = Path.Combine(sessao.Pasta, "dd1-opcoes.txt");
            // Deleted so the wait below sees a file written by this change.
            File.Delete(opcoes);

            // 99 is not an accepted value, so only 30 is kept.
            var config = l.Pedir(StringTable.gG(), new Dictionary<string, object> { ["qualidade"] = "alocado", ["fps"] = 60, ["regua"] = true, ["tabelas"] = new[] { 30, 99 } })["resultado"]!;
            Assert.Equal([30], config["tabelas"]!.AsArray().Select(t => (int)t!));
            Lancador.Ate(() => File.Exists(opcoes) && File.ReadAllText(opcoes).Contains(StringTable.Fs() + "alocado " + StringTable.FT() + "60"), 15);
            Assert.Equal(("alocado", 60), (UserSettings.Load().Qualidade, UserSettings.Load().Fps));
            var regua = Lancador.Campo<System.Windows.Forms.Form>(janela, "regua");
            Lancador.Ate(() => l.NaUi(() => regua.Visible), 10);

            Assert.Equal(StringTable.GU(), (string?)l.Pedir(StringTable.Gz(), new Dictionary<string, object> { [StringTable.Cc()] = StringTable.GT() })["erro"]);
            Assert.Equal(StringTable.GV(), (string?)l.Pedir(StringTable.Gz(), new Dictionary<string, object> { [StringTable.Cc()] = StringTable.Gt() })["erro"]);

            // Reset must restore "low", 30 and no ruler.
            l.Pedir(StringTable.gg());
            Assert.Equal(("low", 30, false), (UserSettings.Load().Qualidade, UserSettings.Load().Fps, UserSettings.Load().Regua));
            // Repair refuses while sessions are open, so all are closed and waited for first.
            Lancador.Sessoes(janela).CloseAll();
            Lancador.Ate(() => Lancador.Sessoes(janela).Abertas == 0, 15);

            // Repair rechecks the game files and may take long, hence 60 s.
            var reparo = l.Pedir(StringTable.Gz(), new Dictionary<string, object> { [StringTable.Cc()] = StringTable.GT() }, 60)["resultado"]!;
            Assert.Equal(("1.3.12", 0), ((string?)reparo["versao"], (int)reparo["alterados"]!));
            var limpeza = l.Pedir(StringTable.Gz(), new Dictionary<string, object> { [StringTable.Cc()] = StringTable.Gt() })["resultado"]!;
            Assert.True((double)limpeza["liberadoMb"]! >= 0);
            // Cleanup must leave no copy folders.
            Assert.Empty(Directory.Exists(AppPaths.PastaCopiasJogo) ? Directory.GetDirectories(AppPaths.PastaCopiasJogo, StringTable.Gv()) : []);
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Bandeja_esconde_e_guarda_o_aviso_abre_pelo_menu_e_sair_com_sessoes_pergunta()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("bruno", "bruno123", true));
            // The loading state is enough to count as an open session.
            Jogar(l, 2, EstadoSessao.Carregando);
            l.Pedir(StringTable.Cf(), new Dictionary<string, object> { [StringTable.gU()] = true });
            Assert.False(l.NaUi(() => janela.Visible));
            Assert.True(UserSettings.Load().AvisouBandeja);
            var bandeja = Lancador.Campo<NotifyIcon>(janela, "bandeja");
            // The tray menu's first item must show the window again.
            l.NaUi(() => bandeja.ContextMenuStrip.Items[0].PerformClick());
            Assert.True(l.NaUi(() => janela.Visible));

            int marca = Lancador.Marca;
            l.Pedir(StringTable.Cf(), new Dictionary<string, object> { [StringTable.gu()] = true });
            // Quitting with one open session asks instead of closing, so the window stays visible.
            Assert.Equal(1, (int)Lancador.Evento(marca, StringTable.FF())["abertas"]!);
            Assert.True(l.NaUi(() => janela.Visible));
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Ajustar_devolve_a_janela_ao_tamanho_da_resolucao_e_das_barras()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.gG(), new Dictionary<string, object> { ["compacto"] = true, ["resolucao"] = "1024x576" });
            l.NaUi(() => janela.Size = new System.Drawing.Size(900, 700));
            l.Pedir(StringTable.ek(), new Dictionary<string, object> { [StringTable.Cc()] = StringTable.fF() });
            // For example, 1024 wide and 576 plus the compact top and status bars high.
            Assert.Equal(new System.Drawing.Size(1024, 576 + MainForm.TopBarHeightCompact + MainForm.StatusBarHeightCompact), l.NaUi(() => janela.Size));
            Assert.Equal("1024x576", UserSettings.Load().Resolucao);
            // Reset so the compact mode and resolution do not reach later tests.
            l.Pedir(StringTable.gg());
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Area_do_jogo_cabe_no_painel_fora_das_reservas_e_preencher_amplia()
    {
        // An 854x480 game fits a 1200x800 panel at 96 dpi, so the scale stays 1.0.
        var normal = GameHostPanel.ComputeGameArea(new System.Drawing.Size(1200, 800), 96, false, new System.Drawing.Size(854, 480), 1.0, out double escala, false, 0, 0);
        Assert.Equal((854, 480, 1.0), (normal.Width, normal.Height, escala));
        var cheio = GameHostPanel.ComputeGameArea(new System.Drawing.Size(1200, 800), 96, true, new System.Drawing.Size(854, 480), 1.0, out escala, false, 10, 20);
        // With fill on, the area grows but stays within 10 px on each side and above 780 px.
        Assert.True(cheio.Left >= 10 && cheio.Right <= 1190 && cheio.Bottom <= 780 && escala > 1);
        // The 854:480 shape (about 1.78) must hold to two decimals.
        Assert.Equal(854.0 / 480, (double)cheio.Width / cheio.Height, 2);
    }
}
