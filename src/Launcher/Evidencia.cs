using System.Collections.Concurrent;
using System.Diagnostics;

namespace Launcher;

/// <summary>
/// Os jogos em execução e suas janelas; procura sobre eles uma janela de outro programa em camadas
/// e transparente ao clique (uma sobreposição), o que um nome de processo não revela.
/// </summary>
internal static class Evidencia
{
    internal sealed record ForbiddenProcess(string Tipo, string Texto, string? Detalhe);

    private static readonly ConcurrentDictionary<int, nint> Jogos = new();

    /// <summary>Records a running game and its window (0 until the window is found).</summary>
    public static void RegistrarJogo(int pid, nint janela) => Jogos[pid] = janela;

    public static void RemoverJogo(int pid) => Jogos.TryRemove(pid, out _);

    public static ForbiddenProcess? ProcurarSobreposicao()
    {
        int proprio = Process.GetCurrentProcess().Id;
        const long sobreposicao = NativeMethods.WsExLayered | NativeMethods.WsExTransparent;
        foreach (var jogo in Jogos.Values)
        {
            if (jogo == 0 || !NativeMethods.GetWindowRect(jogo, out var r)) continue;
            var areaJogo = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            ForbiddenProcess? achado = null;
            NativeMethods.EnumWindows((janela, _) =>
            {
                NativeMethods.GetWindowThreadProcessId(janela, out uint dono);
                if (dono == proprio || Jogos.ContainsKey((int)dono) || !NativeMethods.IsWindowVisible(janela)
                    || (NativeMethods.GetWindowExStyle(janela) & sobreposicao) != sobreposicao
                    || !NativeMethods.GetWindowRect(janela, out var w)
                    || !Rectangle.FromLTRB(w.Left, w.Top, w.Right, w.Bottom).IntersectsWith(areaJogo)) return true;
                achado = new ForbiddenProcess("sobreposicao", NomeDoProcesso((int)dono), NativeMethods.GetWindowClassText(janela));
                return false;
            }, IntPtr.Zero);
            if (achado != null) return achado;
        }
        return null;
    }

    private static string NomeDoProcesso(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return pid.ToString(); }
    }
}
