using App.Resources;
using Launcher;

namespace DesktopShell;

/// <summary>
/// As cópias da pasta do jogo, uma por sessão aberta ao mesmo tempo: a cópia 1 é a pasta base; a
/// cópia n &gt; 1 fica em AppPaths.PastaCopiasJogo e é feita da base quando falta.
/// </summary>
internal sealed class GameCopyManager(Func<string> pastaBase) : ITabLookup
{
    private static string Prefixo => StringTable.Gv().TrimEnd('*');

    public string PrepareFolder(int numero)
    {
        string pasta = GetFolder(numero);
        if (numero > 1 && !Directory.Exists(pasta)) Copiar(pastaBase(), pasta);
        return pasta;
    }

    public string GetFolder(int numero) => numero <= 1 ? pastaBase() : Path.Combine(AppPaths.PastaCopiasJogo, Prefixo + numero);

    public string GetFolderName(int numero) => Prefixo + numero;

    public void RecreateFolder(int numero)
    {
        if (numero <= 1) return;
        string pasta = GetFolder(numero);
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        Copiar(pastaBase(), pasta);
    }

    /// <summary>A pasta de cópia a que pertence a pasta de um jogo em execução, na forma de GetFolder, ou null.</summary>
    public static string? FindCopyFolder(string? pasta)
    {
        string copias = Path.GetFullPath(AppPaths.PastaCopiasJogo).TrimEnd(Path.DirectorySeparatorChar);
        for (var atual = pasta == null ? null : new DirectoryInfo(pasta); atual?.Parent != null; atual = atual.Parent)
            if (string.Equals(atual.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar), copias, StringComparison.OrdinalIgnoreCase)
                && atual.Name.StartsWith(Prefixo, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(AppPaths.PastaCopiasJogo, atual.Name);
        return null;
    }

    private static void Copiar(string origem, string destino)
    {
        foreach (string pasta in Directory.GetDirectories(origem, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(pasta.Replace(origem, destino));
        Directory.CreateDirectory(destino);
        foreach (string arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
            File.Copy(arquivo, arquivo.Replace(origem, destino), true);
    }
}
