/*
 * Detects forbidden programs among running processes and checks the program's files against stored
 * SHA-256 hashes. ScanProcesses matches each process against Assinaturas, first by process name
 * and then by executable version info, and caches each verdict per process until it exits. When
 * nothing matches, it uses the finding from Evidencia.ProcurarSobreposicao. LoadChangedFiles fills
 * ArquivosAlterados and sets Conferido. BuildAlertMessage turns the latest published results of
 * both checks into one alert. Results live in static properties, so each call replaces what the
 * previous one published.
 */
using System.Diagnostics;
using App.Resources;

namespace Launcher;

/// <summary>
/// Detecta programas proibidos abertos e confere se os arquivos do programa batem com os hashes esperados.
/// </summary>
internal static class IntegrityChecker
{
    // Nome do programa -> nomes exatos de processo, prefixos de nome de processo e trechos procurados
    // nas informações de versão do executável.
    private static readonly (string Nome, string[] NomesExatos, string[] PrefixosNome, string[] TrechosProduto)[] Assinaturas =
    [
        (StringTable.Cx(), [StringTable.CY()], [StringTable.Cy()], [StringTable.CY()]),
        (StringTable.CZ(), [], [StringTable.Cz()], [StringTable.Cz()]),
        (StringTable.cA(), [StringTable.ca(), StringTable.cB(), StringTable.cb(), StringTable.cC()], [StringTable.cc(), StringTable.cB()], [StringTable.cD(), StringTable.cb()]),
        (StringTable.cd(), [StringTable.cE()], [StringTable.ce(), StringTable.cF()], [StringTable.cf()]),
        (StringTable.cG(), [], [StringTable.cg()], [StringTable.cg(), StringTable.cH()]),
        (StringTable.ch(), [StringTable.cI()], [StringTable.ci(), StringTable.cJ(), StringTable.cj(), StringTable.cK(), StringTable.ck(), StringTable.cL(), StringTable.cl(), StringTable.cM()], [StringTable.ci(), StringTable.cj(), StringTable.ck(), StringTable.cL(), StringTable.cl()]),
        (StringTable.cm(), [], [StringTable.cN()], [StringTable.cN()]),
        (StringTable.cn(), [StringTable.cO()], [], [StringTable.co()]),
        (StringTable.cP(), [], [StringTable.cp(), StringTable.cQ()], [StringTable.cp(), StringTable.cq()]),
        (StringTable.cR(), [], [StringTable.cr()], [StringTable.cr()]),
        (StringTable.cS(), [], [StringTable.cs()], [StringTable.cs()]),
        (StringTable.cT(), [], [StringTable.cT(), StringTable.ct(), StringTable.cU()], [StringTable.cT()]),
        (StringTable.cu(), [], [StringTable.cV()], [StringTable.cV()]),
        (StringTable.cv(), [], [StringTable.cW(), StringTable.cw(), StringTable.cX(), StringTable.cx(), StringTable.cY()], [StringTable.cx(), StringTable.cY()]),
    ];

    /// <summary>
    /// Every read and write of cachePrograma in this class happens under this lock.
    /// </summary>
    private static readonly object bloqueioCache = new();

    /// <summary>
    /// Maps a process key to its matched program name, or to null when nothing matched, so a clean
    /// process is not examined again on later scans.
    /// </summary>
    private static readonly Dictionary<string, string?> cachePrograma = new();

    public static string? ProgramaProibido { get; private set; }

    public static Evidencia.ForbiddenProcess? Achado { get; private set; }

    public static List<string>? ArquivosAlterados { get; private set; }

    public static bool Conferido { get; private set; }

    /// <summary>
    /// A forbidden program takes precedence over changed files. The result is null when neither
    /// check has anything to report, including before LoadChangedFiles has run.
    /// </summary>
    public static string? BuildAlertMessage()
    {
        if (ProgramaProibido is not null)
        {
            return StringTable.CP() + ProgramaProibido + StringTable.Cp();
        }

        if (ArquivosAlterados is not null && ArquivosAlterados.Count > 0)
        {
            return StringTable.CQ();
        }

        return null;
    }

    /// <summary>
    /// Procura o primeiro programa proibido aberto. O nome do processo é conferido primeiro; quando não
    /// bate, as informações de versão do executável são lidas. O resultado fica guardado por processo
    /// até ele fechar.
    /// </summary>
    public static string? ScanProcesses()
    {
        // Collects the keys seen in this pass so that cache entries for processes no longer
        // running can be dropped afterwards.
        Dictionary<string, bool> processosAbertos = [];

        // Times the whole scan so that passes slower than 1500 ms get logged.
        System.Diagnostics.Stopwatch tempo = System.Diagnostics.Stopwatch.StartNew();
        string? achado = null;
        Process[] processos = Process.GetProcesses();

        foreach (Process processo in processos)
        {
            try
            {
                // The signature name checks compare ordinally against this lowercase form.
                string nome = processo.ProcessName.ToLowerInvariant();

                // Id + data de início (ou nome, se a data não puder ser lida): o Id pode ser reutilizado,
                // então só ele não identifica o processo.
                string id;
                // Reading StartTime can throw for processes that cannot be inspected, so the
                // fallback key uses the name instead.
                try { id = processo.Id + StringTable.Cq() + processo.StartTime.Ticks; }
                catch { id = processo.Id + StringTable.Cq() + nome; }
                processosAbertos[id] = true;

                string? programa;
                lock (bloqueioCache)
                {
                    // A cached entry, including a cached null, skips the version-info read
                    // entirely.
                    if (!cachePrograma.TryGetValue(id, out programa))
                    {
                        programa = ProgramaDoProcesso(processo, nome);
                        cachePrograma[id] = programa;
                    }
                }

                // Only the first match is kept and logged. The loop still visits every process so
                // that every key reaches processosAbertos.
                if (programa is not null && achado is null)
                {
                    achado = programa;
                    Log.LogWarning($"{StringTable.CR()}{programa}{StringTable.Cr()}{processo.ProcessName}{StringTable.CS()}{processo.Id}{StringTable.x()}");
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even when the body threw, so every Process returned by GetProcesses is
                // disposed.
                processo.Dispose();
            }
        }

        // Processos que fecharam saem do cache -- senão o cache cresce sem fim e um PID reaproveitado
        // pegaria o programa do processo antigo.
        lock (bloqueioCache)
        {
            // ToList takes a snapshot of the stale keys, so removing them does not modify the
            // collection being enumerated.
            foreach (string chave in cachePrograma.Keys.Where(chave => !processosAbertos.ContainsKey(chave)).ToList())
            {
                cachePrograma.Remove(chave);
            }
        }

        Evidencia.ForbiddenProcess? evidencia;
        // When no signature matched, the finding from Evidencia.ProcurarSobreposicao() is used and
        // its Texto becomes the reported name.
        if (achado is null)
        {
            evidencia = Evidencia.ProcurarSobreposicao();
            achado = evidencia?.Texto;
        }
        else
        {
            // Wraps the signature match in a ForbiddenProcess whose second argument is the matched
            // program name.
            evidencia = new Evidencia.ForbiddenProcess(StringTable.Cs(), achado, null);
        }

        // Both values are overwritten on every scan, so a pass that finds nothing clears an
        // earlier finding.
        Achado = evidencia;
        ProgramaProibido = achado;

        if (tempo.ElapsedMilliseconds > 1500)
        {
            Log.LogInfo($"{StringTable.CT()}{tempo.ElapsedMilliseconds}{StringTable.W()}");
        }

        return achado;
    }

    private static string? ProgramaDoProcesso(Process processo, string nomeEmMinusculas)
    {
        // The first signature in array order whose exact names contain the name, or one of whose
        // prefixes starts it, wins. The order of Assinaturas therefore decides overlaps.
        foreach ((string nome, string[] nomesExatos, string[] prefixosNome, string[] _) in Assinaturas)
        {
            if (!nomesExatos.Contains(nomeEmMinusculas) && !prefixosNome.Any(prefixo => nomeEmMinusculas.StartsWith(prefixo, StringComparison.Ordinal)))
            {
                continue;
            }

            return nome;
        }

        // Processes in session 0 and those with Id 4 or lower are never opened for version info.
        if (processo.SessionId == 0 || processo.Id <= 4)
        {
            return null;
        }

        try
        {
            string? caminho = processo.MainModule?.FileName;

            // Executables with no readable path, or located under the Windows folder, are skipped.
            if (caminho is null || caminho.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            FileVersionInfo versao = FileVersionInfo.GetVersionInfo(caminho);
            // Four version fields are joined with a separator and lowercased. A null field
            // contributes an empty string.
            string identidade = $"{versao.ProductName}{StringTable.Y()}{versao.FileDescription}{StringTable.Y()}{versao.OriginalFilename}{StringTable.Y()}{versao.InternalName}".ToLowerInvariant();

            // Second phase: the first signature with any fragment contained in the joined text
            // wins.
            foreach ((string nome, string[] _, string[] _, string[] trechosProduto) in Assinaturas)
            {
                if (trechosProduto.Any(trecho => identidade.Contains(trecho)))
                {
                    return nome;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static List<string> LoadChangedFiles()
    {
        List<string> relativos = [];
        string caminhoHashes = Path.Combine(AppPaths.PastaApp, StringTable.Ct());

        // Without a hash file the result is an empty list and Conferido is set, so
        // BuildAlertMessage reports no changed files.
        if (!File.Exists(caminhoHashes))
        {
            Log.LogWarning(StringTable.CU());
            ArquivosAlterados = relativos;
            Conferido = true;
            return relativos;
        }

        try
        {
            Dictionary<string, System.Text.Json.JsonElement> hashes = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(File.ReadAllText(caminhoHashes))!;
            // The entry under that key is deserialized again as a path-to-hash map. An absent key
            // or a different shape throws into the catch below.
            Dictionary<string, string> esperados = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(hashes[StringTable.Cu()])!;

            foreach ((string relativo, string sha256) in esperados)
            {
                // Stored paths use forward slashes and are converted to the platform separator.
                string caminho = Path.Combine(AppPaths.PastaApp, relativo.Replace('/', Path.DirectorySeparatorChar));

                if (!File.Exists(caminho))
                {
                    // A missing file is listed with a suffix appended to its relative path.
                    relativos.Add(relativo + StringTable.CV());
                }
                else if (!string.Equals(ComputeFileHash(caminho), sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison ignores case because Convert.ToHexString yields uppercase
                    // hex, whatever case the stored hash uses.
                    relativos.Add(relativo);
                }
            }

            Log.LogInfo(StringTable.Cv() + esperados.Count + StringTable.CW() + relativos.Count);
        }
        catch (Exception erro)
        {
            Log.LogError(StringTable.Cw(), erro);
            // Any read or parse failure lists the hash file's own name, so the list is non-empty
            // and BuildAlertMessage reports changed files.
            relativos.Add(StringTable.Ct());
        }

        foreach (string relativo in relativos)
        {
            Log.LogWarning(StringTable.CX() + relativo);
        }

        ArquivosAlterados = relativos;
        Conferido = true;
        return relativos;
    }

    public static string ComputeFileHash(string caminho)
    {
        using FileStream arquivo = File.OpenRead(caminho);
        // Hashes the whole stream, giving 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(arquivo));
    }
}
