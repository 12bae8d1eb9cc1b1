using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using App.Resources;

namespace Launcher;

/// <summary>
/// Os dados do jogo: lê o manifesto no endereço, baixa o pacote quando a pasta base não tem essa
/// versão ou um arquivo difere, confere tamanho e SHA-256 e descompacta. Sem endereço usa a pasta como está.
/// </summary>
internal sealed class AppInfo(string? endereco, string? pasta)
{
    private const string NomeManifesto = "manifesto.json";
    /// <summary>
    /// No client timeout: a large package may take minutes, so only the token given to BaixarAsync
    /// stops a download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public string Pasta { get; } = pasta ?? Path.Combine(AppPaths.Local, "jogo");

    public string? Versao => Manifesto?.Versao;

    public string? Origem { get; private set; }

    public UpdateManifest? Manifesto { get; private set; }

    public async Task<string> AtualizarAsync(IProgress<DownloadProgress> progresso, CancellationToken cancelar)
    {
        // Without an address nothing is fetched or checked; Manifesto stays null when the folder
        // has no readable manifest.
        if (endereco == null)
        {
            Origem = Pasta;
            Manifesto = LerManifestoLocal();
            return "offline";
        }
        Origem = endereco;
        UpdateManifest manifesto;
        try
        {
            // The address is joined directly to the file names, so it must end with "/".
            manifesto = JsonSerializer.Deserialize<UpdateManifest>(await Http.GetStringAsync(endereco + NomeManifesto))
                ?? throw new SessionException("Manifesto vazio em " + endereco);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            throw new SessionException("Não foi possível ler o manifesto do jogo: " + ex.Message);
        }
        // Set before downloading, so ArquivosDiferentes compares against the remote list even if
        // the install below fails.
        Manifesto = manifesto;
        // Skipped only when the kept version matches and every listed file hashes right. One
        // changed file makes the whole package download again.
        if (LerManifestoLocal()?.Versao == manifesto.Versao && ArquivosDiferentes(Pasta, 1).Count == 0) return "atualizado";

        // Kept outside Pasta so the package is never extracted or hashed as a game file; the
        // finally below removes it.
        string pacote = Path.Combine(AppPaths.Local, manifesto.Arquivo + ".tmp");
        Directory.CreateDirectory(AppPaths.Local);
        try
        {
            await BaixarAsync(endereco + manifesto.Arquivo, pacote, manifesto.Tamanho, progresso, cancelar);
            // A size of 0 in the manifest skips this check; the hash is always checked.
            if (manifesto.Tamanho > 0 && new FileInfo(pacote).Length != manifesto.Tamanho)
                throw new SessionException("O pacote do jogo veio com tamanho errado.");
            // Hex case can differ between the two sides, so the compare ignores case.
            if (!string.Equals(IntegrityChecker.ComputeFileHash(pacote), manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new SessionException("O pacote do jogo não confere com o manifesto (SHA-256).");
            Directory.CreateDirectory(Pasta);
            // The kept manifest is written only after every entry is out. A failure midway leaves
            // the old one, so the next start installs again.
            using (var zip = ZipFile.OpenRead(pacote))
                foreach (var entrada in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    string destino = Path.Combine(Pasta, entrada.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    entrada.ExtractToFile(destino, overwrite: true);
                }
            // The manifest kept in the folder tells the next start which version is there.
            File.WriteAllText(Path.Combine(Pasta, NomeManifesto), JsonSerializer.Serialize(manifesto));
            Log.LogInfo("Jogo " + manifesto.Versao + " instalado em " + Pasta);
            return "instalado";
        }
        finally
        {
            // Errors while deleting are swallowed so they cannot hide the result or the exception
            // of the install.
            try { File.Delete(pacote); } catch { }
        }
    }

    /// <summary>Os arquivos do manifesto que faltam na pasta ou cujo SHA-256 difere; vazio quando tudo bate.</summary>
    public List<string> ArquivosDiferentes(string pastaJogo, int numero)
    {
        // With no loaded or kept manifest the list is empty, so nothing is reported as different.
        var arquivos = (Manifesto ?? LerManifestoLocal())?.Arquivos ?? new();
        return arquivos.Where(a =>
        {
            string caminho = Path.Combine(pastaJogo, a.Key.Replace('/', Path.DirectorySeparatorChar));
            return !File.Exists(caminho) || !string.Equals(IntegrityChecker.ComputeFileHash(caminho), a.Value, StringComparison.OrdinalIgnoreCase);
        }).Select(a => a.Key).ToList();
    }

    /// <summary>
    /// Any read or parse error gives null, which AtualizarAsync treats as "not installed".
    /// </summary>
    private UpdateManifest? LerManifestoLocal()
    {
        try
        {
            string caminho = Path.Combine(Pasta, NomeManifesto);
            return File.Exists(caminho) ? JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(caminho)) : null;
        }
        catch (Exception ex)
        {
            Log.LogWarning("Manifesto local: " + ex.Message);
            return null;
        }
    }

    private static async Task BaixarAsync(string origem, string destino, long tamanho, IProgress<DownloadProgress> progresso, CancellationToken cancelar)
    {
        // Headers only, so the body is streamed to disk rather than held in memory.
        using var resposta = await Http.GetAsync(origem, HttpCompletionOption.ResponseHeadersRead, cancelar);
        if (!resposta.IsSuccessStatusCode)
            throw new SessionException("O pacote do jogo não pôde ser baixado: " + (int)resposta.StatusCode);
        // Without Content-Length the manifest size is used. If both are 0 the fraction reported is
        // 0.
        long total = resposta.Content.Headers.ContentLength ?? tamanho;
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        using var entrada = await resposta.Content.ReadAsStreamAsync();
        using var saida = File.Create(destino);
        var buffer = new byte[81920];
        long baixados = 0;
        int lidos;
        while ((lidos = await entrada.ReadAsync(buffer, 0, buffer.Length, cancelar)) > 0)
        {
            await saida.WriteAsync(buffer, 0, lidos, cancelar);
            baixados += lidos;
            // The 1 ms floor avoids dividing by zero on the first chunk. For example, 81920 bytes
            // after 0.5 s gives 163840 B/s.
            double segundos = Math.Max(relogio.Elapsed.TotalSeconds, 0.001);
            progresso.Report(new DownloadProgress(StringTable.bZ(), total > 0 ? (double)baixados / total : 0, baixados, total, baixados / segundos));
        }
    }
}
