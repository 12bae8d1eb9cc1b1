using System.Runtime.InteropServices;

namespace Launcher;

/// <summary>Icon.ExtractIcon(path, index, size) of .NET 8, for net48: the icon at an index of a file, at one size.</summary>
internal static class IconExtensions
{
    [DllImport("user32.dll", EntryPoint = "PrivateExtractIconsW", CharSet = CharSet.Unicode)]
    private static extern int PrivateExtractIcons(string arquivo, int indice, int largura, int altura, IntPtr[] icones, int[]? ids, int quantos, int opcoes);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icone);

    extension(Icon)
    {
        /// <summary>Null when the file has no icon at that index.</summary>
        public static Icon? ExtractIcon(string caminho, int indice, int tamanho)
        {
            var icones = new IntPtr[1];
            if (PrivateExtractIcons(caminho, indice, tamanho, tamanho, icones, null, 1, 0) <= 0 || icones[0] == IntPtr.Zero) return null;
            // The copy owns its own handle, so the extracted one is destroyed at once.
            using var temporario = Icon.FromHandle(icones[0]);
            var icone = (Icon)temporario.Clone();
            DestroyIcon(icones[0]);
            return icone;
        }
    }
}
