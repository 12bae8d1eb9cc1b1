namespace Launcher;

/// <summary>
/// Tabelas de força por ângulo: para cada ângulo, a força que leva o tiro a cada décimo da largura
/// da tela, de um tiro parabólico sem vento (força 100 a 45° alcança a tela inteira).
/// </summary>
internal static class ValueTables
{
    private static readonly int[] Angulos = [20, 30, 50, 65];

    public static bool HasTable(int id) => Angulos.Contains(id);

    public static IReadOnlyList<double> Values(int id)
        => HasTable(id)
            ? Enumerable.Range(1, 10).Select(d => Math.Round(100 * Math.Sqrt(d / 10.0 / Math.Sin(2 * id * Math.PI / 180)), 1)).ToList()
            : [];

    public static object GetEntries() => Angulos.Select(id => new { id, valores = Values(id) }).ToList();
}
