using System.Diagnostics;
using App.Resources;
using DesktopShell;
using Launcher;

namespace DravoLin.Tests;

/// <summary>The splash's checks, the game data, the hash list and the watcher.</summary>
[Collection("lancador")]
public class DadosTests(Lancador l)
{
    /// <summary>A process named after a forbidden program's signature.</summary>
    internal static Process Proibido()
    {
        // The process is named after its file, so a copy of sleep under the forbidden name is
        // enough. It is copied once and reused.
        string copia = Path.Combine(Lancador.Raiz, StringTable.CY());
        if (!File.Exists(copia)) File.Copy("/bin/sleep", copia);
        Process.Start("chmod", "+x " + copia).WaitForExit();
        // 120 s outlives the watcher's waits; the test kills it in finally.
        return Process.Start(copia, "120");
    }

    [Fact]
    public void Splash_baixa_o_pacote_com_progresso_e_pergunta_de_novo_quando_ele_nao_confere()
    {
        string pasta = Path.Combine(Lancador.Raiz, "jogo-splash");
        var opcoes = LaunchOptions.Parse([.. l.Argumentos, StringTable.BI() + "=" + pasta]);
        // The first download must fail the hash check. It is reset in finally because the server
        // is shared with other tests.
        l.Servidor.ShaErrado = true;
        int marca = Lancador.Marca;
        MainForm? principal = null;
        l.NaUi(() => { var splash = new UpdateSplashForm(opcoes); splash.Concluida += f => principal = f; splash.Show(); });
        try
        {
            Lancador.Mandar("{\"cc1\":\"" + StringTable.CD() + "\"}");
            Assert.NotNull(Lancador.Esperar(marca, j => (string?)j["item"] == StringTable.Cu() && (string?)j["estado"] == StringTable.eN()));
            var pergunta = Lancador.Esperar(marca, j => (string?)j["tipo"] == StringTable.bx() && (string?)j["estado"] == StringTable.eG());
            Assert.Contains("SHA-256", (string?)pergunta["mensagem"]);
            // A failed check must leave nothing extracted in the folder.
            Assert.False(File.Exists(Path.Combine(pasta, StringTable.Dd())));

            l.Servidor.ShaErrado = false;
            marca = Lancador.Marca;
            Lancador.Mandar("{\"cc1\":\"" + StringTable.Cd() + "\",\"" + StringTable.CE() + "\":\"" + StringTable.cZ() + "\"}");
            Lancador.Esperar(marca, j => (string?)j["mensagem"] == StringTable.bZ() && (double)j["progresso"]! > 46);
            Lancador.Ate(() => principal != null, 40);
            // With no address, AppInfo compares the folder against the manifest kept there, so
            // empty means every installed file matches.
            Assert.Empty(new AppInfo(null, pasta).ArquivosDiferentes(pasta, 1));
            Assert.True(File.Exists(Path.Combine(pasta, StringTable.Dd())));
        }
        finally
        {
            l.Servidor.ShaErrado = false;
            if (principal != null) l.Fechar(principal);
        }
    }

    [Fact]
    public void Sem_rede_usa_a_pasta_dada_e_acusa_arquivo_alterado()
    {
        string pasta = Path.Combine(Lancador.Raiz, "jogo-offline");
        // A first online install gives the folder its files and kept manifest.
        new AppInfo(l.Servidor.Base + "dados/", pasta).AtualizarAsync(new Progress<DownloadProgress>(), CancellationToken.None).Wait();
        var opcoes = LaunchOptions.Parse([StringTable.BP(), StringTable.BI() + "=" + pasta]);
        var offline = new AppInfo(opcoes.Offline ? null : opcoes.FallbackUrl, opcoes.Folder);
        offline.AtualizarAsync(new Progress<DownloadProgress>(), CancellationToken.None).Wait();
        Assert.Equal((pasta, "1.3.12"), (offline.Origem, offline.Versao));
        Assert.Empty(offline.ArquivosDiferentes(pasta, 1));

        // One extra byte changes the file's hash.
        File.AppendAllText(Path.Combine(pasta, StringTable.Dd()), "x");
        Assert.Equal([StringTable.Dd()], offline.ArquivosDiferentes(pasta, 1));
    }

    [Fact]
    public void Lista_de_hashes_acusa_arquivo_alterado_e_arquivo_que_falta()
    {
        string lista = Path.Combine(AppPaths.PastaApp, StringTable.Ct());
        // The correct hash is written in lower case, so the match must ignore case. "00" marks a
        // changed file.
        File.WriteAllText(lista, "{\"" + StringTable.Cu() + "\": {\"bf1/gq3.html\": \"00\", \"xunit.core.dll\": \""
            + IntegrityChecker.ComputeFileHash(Path.Combine(AppPaths.PastaApp, "xunit.core.dll")).ToLowerInvariant() + "\", \"falta.txt\": \"00\"}}");
        try
        {
            Assert.Equal(["bf1/gq3.html", "falta.txt" + StringTable.CV()], IntegrityChecker.LoadChangedFiles());
            Assert.Equal(StringTable.CQ(), IntegrityChecker.BuildAlertMessage());
        }
        finally
        {
            File.Delete(lista);
            IntegrityChecker.LoadChangedFiles();
        }
    }

    [Fact]
    public void Programa_proibido_bloqueia_o_jogo_e_o_vigia_encerra_as_sessoes()
    {
        var janela = l.Abrir();
        Process? proibido = null;
        try
        {
            l.Pedir(StringTable.fW(), ContasTests.Login("caio", "caio123", true));
            var sessao = JogoTests.Jogar(l, 1);
            int marca = Lancador.Marca;
            // The mark comes before the process starts so the alert cannot be missed.
            proibido = Proibido();
            var alerta = Lancador.Evento(marca, StringTable.gW(), null, 40);
            Assert.Equal((StringTable.Cx(), 15), ((string?)alerta["programa"], (int)alerta["segundos"]!));
            var recusa = l.Pedir(StringTable.gE(), new Dictionary<string, object> { [StringTable.du()] = 1 });
            Assert.Equal(StringTable.Gu(), (string?)recusa["tipoErro"]);
            Assert.True((bool)Lancador.Evento(marca, StringTable.gW(), d => d!["encerradas"] != null, 40)["encerradas"]!);
            Lancador.Ate(() => !Lancador.Sessoes(janela).Lista.Contains(sessao), 15);
            // The server must have got the event with the account's uhash and the program's name.
            Assert.Contains(l.Servidor.Eventos, e => e.Contains("C9D0E1F2") && e.Contains(StringTable.Cx()));
        }
        finally
        {
            proibido?.Kill();
            proibido?.WaitForExit();
            // Scanned again once the process is gone, so its detection does not reach later tests.
            IntegrityChecker.ScanProcesses();
            l.Fechar(janela);
        }
    }
}
