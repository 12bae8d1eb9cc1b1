namespace Launcher;

using System;

/// <summary>Cálculo do tamanho máximo do palco e da resolução predefinida que cabe na área disponível.</summary>
internal static class LayoutMath
{
    public const double ReferenceHeight = 200.0;
    public static readonly int[] ScalePercents = { 50, 55, 60, 65, 70, 75, 80, 85, 90 };

    /// <summary>Altura máxima do palco para a área (areaW x areaH).</summary>
    public static double ComputeMaxSize(double areaW, double areaH)
    {
        // The ratio grows linearly from 1.5 at height 650 to 1.68 at height 970. For example, a
        // height of 810 gives 1.59.
        var proporcao = Math.Clamp(1.5 + (areaH - 650) * 0.18 / 320, 1.5, 1.68);
        var porAltura = (areaH - 8) / 1.505;
        // Small areas switch to a stricter formula that reserves 172 px of height (180 with the
        // margin). The same pattern applies to width, which reserves 360 px.
        if (porAltura < 366) porAltura = Math.Min(porAltura, (areaH - 8 - 172) / 1.035);
        var porLargura = (areaW - 10) / 2.69;
        if (porLargura < 366) porLargura = Math.Min(porLargura, (areaW - 400 + 40) / 1.757);
        return Math.Max(60, Math.Min(Math.Min(porAltura, porLargura), areaH / proporcao));
    }

    /// <summary>Maior resolução predefinida que cabe em (areaW x areaH), descontando a barra de título.</summary>
    public static (string res, int pct) PickResolution(double areaW, double areaH, int titleBarDip)
    {
        (string r, int p, double rh, double a)? best = null;
        foreach (var rs in UserSettings.stagePresets)
        {
            var partes = rs.Split('x');
            // A malformed preset throws here; nothing in this method catches it.
            var w = int.Parse(partes[0]); var h = int.Parse(partes[1]);
            if (w > areaW + 0.5) continue;                                       // largura NUNCA corta
            var limAltura = Math.Min(h + titleBarDip, areaH);
            double limLargura = w;
            var altura = limAltura - titleBarDip;
            if (altura < 300) continue;
            var maxAltura = ComputeMaxSize(limLargura, altura);
            foreach (var pctP in ScalePercents)
            {
                // The width is rounded to the nearest multiple of 5, and the height is 3/5 of it.
                // For example, 1920 at 75% gives 1440x864.
                var rw = Math.Floor(w * pctP / 100.0 / 5 + 0.5) * 5;
                var rh = rw / 5.0 * 3.0;
                if (rh > maxAltura + 0.5 || rw > limLargura || rh > altura) continue;
                var a = limLargura * limAltura;
                // A taller stage wins. When heights are within 0.5 of each other, the larger
                // preset area wins.
                if (best == null || rh > best.Value.rh + 0.5 || (Math.Abs(rh - best.Value.rh) <= 0.5 && a > best.Value.a))
                    best = (rs, pctP, rh, a);
            }
        }
        // This fallback is used when no preset fits, including when the preset list is empty.
        return best == null ? ("1600x900", 75) : (best.Value.r, best.Value.p);
    }
}
