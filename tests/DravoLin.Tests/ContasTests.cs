using App.Resources;
using DesktopShell;
using Launcher;

namespace DravoLin.Tests;

/// <summary>Accounts, servers, characters and links, through MainForm against the server stand-in.</summary>
[Collection("lancador")]
public class ContasTests(Lancador l)
{
    /// <summary>
    /// The field is found by the name "contas", so renaming it in MainForm breaks these tests.
    /// </summary>
    internal static AccountStore Contas(MainForm janela)
        => Lancador.Campo<AccountStore>(janela, "contas");

    internal static object Login(string login, string senha, bool lembrar)
        => new Dictionary<string, object> { [StringTable.gh()] = login, [StringTable.gI()] = senha, [StringTable.gi()] = lembrar };

    [Fact]
    public void Entrar_recusa_vazio_e_senha_errada_e_so_guarda_senha_lembrada()
    {
        var janela = l.Abrir();
        try
        {
            var vazio = l.Pedir(StringTable.fW(), Login(" ", "x", true));
            Assert.Equal(StringTable.GO(), (string?)vazio["erro"]);
            var errada = l.Pedir(StringTable.fW(), Login("bruno", "nao", true));
            Assert.False((bool)errada["ok"]!);

            // Signed in without "remember", so the stored account must keep no password.
            var certa = l.Pedir(StringTable.fW(), Login("bruno", "bruno123", false));
            string id = (string)certa["resultado"]!["conta"]!["id"]!;
            // Load reads the saved store, proving the account was written and not only held by the
            // form.
            var conta = AccountStore.Load().FindById(id)!;
            Assert.Equal(("bruno", null, "E5F6A7B8"), (conta.Login, conta.Senha, conta.UHash));
            Assert.Equal(id, UserSettings.Load().ContaAtiva);
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Senha_lembrada_que_o_servidor_recusa_e_esquecida()
    {
        var janela = l.Abrir();
        try
        {
            var certa = l.Pedir(StringTable.fW(), Login("caio", "caio123", true));
            var conta = Contas(janela).FindById((string)certa["resultado"]!["conta"]!["id"]!)!;
            Assert.Equal("caio123", conta.Senha);
            // A wrong remembered password and an expired token force the next request to sign in
            // again, and the server refuses it.
            conta.Senha = "trocada";
            conta.TokenExpira = 0;
            // The mark is taken first so only events sent after it are matched.
            int marca = Lancador.Marca;
            var r = l.Pedir(StringTable.gd(), new Dictionary<string, object> { [StringTable.gm()] = "Caio" });
            Assert.Equal(StringTable.gO(), (string?)r["erro"]);
            Assert.Null(conta.Senha);
            // The sign-in's own account details may come first; the refusal sends the account again.
            Lancador.Evento(marca, StringTable.Gl(), d => (string?)d!["id"] == conta.Id && !(bool)d["podeEntrarSozinha"]!);
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Escolher_e_remover_conta_ativa_passa_para_a_mais_recente()
    {
        var janela = l.Abrir();
        try
        {
            string ana = (string)l.Pedir(StringTable.fW(), Login("ana", "ana123", true))["resultado"]!["conta"]!["id"]!;
            string bruno = (string)l.Pedir(StringTable.fW(), Login("bruno", "bruno123", true))["resultado"]!["conta"]!["id"]!;
            var escolha = l.Pedir(StringTable.gC(), new Dictionary<string, object> { [StringTable.Gq()] = ana });
            Assert.False((bool)escolha["resultado"]!["precisaSenha"]!);
            Assert.Equal(ana, janela.Config.ContaAtiva);

            l.Pedir(StringTable.ga(), new Dictionary<string, object> { [StringTable.Gq()] = ana });
            Assert.Null(Contas(janela).FindById(ana));
            // Removing the active account makes the most recently used of the remaining ones
            // active.
            Assert.Equal(Contas(janela).Lista.OrderByDescending(c => c.UltimoAcesso).First().Id, janela.Config.ContaAtiva);
            Assert.NotNull(Contas(janela).FindById(bruno));
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Servidores_com_estado_no_inicio_e_ao_atualizar_com_detalhes_da_conta()
    {
        // Taken before opening, because the server list is sent while the window starts.
        int marca = Lancador.Marca;
        var janela = l.Abrir();
        try
        {
            var areas = Lancador.Evento(marca, StringTable.Gn(), d => d!.AsArray().Count > 0).AsArray();
            // The 12 players and the offline server 2 come from the server's data file.
            Assert.Contains(areas, a => (int)a!["id"]! == 1 && (bool)a["online"]! && (int)a["jogadores"]! == 12 && (bool)a["estadoConhecido"]!);
            Assert.Contains(areas, a => (int)a!["id"]! == 2 && !(bool)a["online"]!);

            l.Pedir(StringTable.fW(), Login("ana", "ana123", true));
            // A new mark, so the list sent at start cannot satisfy the waits below.
            marca = Lancador.Marca;
            l.Pedir(StringTable.gD());
            Lancador.Evento(marca, StringTable.Gn());
            Assert.Equal("ana", (string?)Lancador.Evento(marca, StringTable.Gl())["login"]);
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Criar_personagem_valida_nome_detecta_existente_e_renova_token_vencido()
    {
        var janela = l.Abrir();
        try
        {
            l.Pedir(StringTable.fW(), Login("ana", "ana123", true));
            Dictionary<string, object> Pedido(string nome, int area) => new() { [StringTable.gm()] = nome, [StringTable.gL()] = false, [StringTable.du()] = area };
            Assert.Equal(StringTable.gN(), (string?)l.Pedir(StringTable.gd(), Pedido("   ", 1))["erro"]);
            // 15 characters is over the limit; random names are checked against 14 below.
            Assert.Equal(StringTable.gn(), (string?)l.Pedir(StringTable.gd(), Pedido(new string('a', 15), 1))["erro"]);

            // A random suffix keeps the name unused, because the server keeps characters for its
            // whole run.
            string nome = "An" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The surrounding spaces are trimmed before the name is sent and stored.
            var criado = l.Pedir(StringTable.gd(), Pedido("  " + nome + " ", 1))["resultado"]!;
            Assert.False((bool)criado["existente"]!);
            Assert.Equal(nome, (string?)criado["conta"]!["apelido"]);
            // The same name in upper case is found as existing, so the lookup ignores case.
            Assert.True((bool)l.Pedir(StringTable.gd(), Pedido(nome.ToUpperInvariant(), 1))["resultado"]!["existente"]!);

            // This sign-in gets a 1 s token. The default is restored at once so later sign-ins
            // keep the long life.
            l.Servidor.VidaToken = TimeSpan.FromSeconds(1);
            l.Pedir(StringTable.fW(), Login("ana", "ana123", true));
            l.Servidor.VidaToken = TimeSpan.FromHours(12);
            // Waits past the token's life so creating on server 2 must renew it first.
            Thread.Sleep(1500);
            var renovado = l.Pedir(StringTable.gd(), Pedido("B" + nome, 2));
            Assert.True((bool)renovado["ok"]!, (string?)renovado["erro"]);
            Assert.False((bool)renovado["resultado"]!["existente"]!);
        }
        finally { l.Fechar(janela); }
    }

    [Fact]
    public void Nome_aleatorio_e_redes_do_site_guardadas_e_enviadas()
    {
        int marca = Lancador.Marca;
        var janela = l.Abrir();
        try
        {
            var texto = (string?)l.Pedir(StringTable.ge(), new Dictionary<string, object> { [StringTable.gL()] = true })["resultado"]!["texto"];
            Assert.InRange(texto!.Length, 1, 14);

            var redes = Lancador.Evento(marca, StringTable.Fo()).AsObject();
            Assert.NotEmpty(redes);
            // Every link sent to the page must also be saved in the settings.
            Assert.All(redes, r => Assert.Equal((string?)r.Value, UserSettings.Load().Redes[r.Key]));
        }
        finally { l.Fechar(janela); }
    }
}
