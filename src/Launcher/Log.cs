/*
 * Appends timestamped, level-tagged lines to BEM-Launcher.log under AppPaths.PastaLogs, masking
 * each message with ReplaceMatches first. All three public methods go through Escrever, which
 * takes one shared lock, rotates the file and swallows every failure.
 */
namespace Launcher;

using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>Log rotativo em BEM-Launcher.log. Nunca lança — falha de log não pode derrubar o launcher.</summary>
internal static class Log
{
    private static readonly object Trava = new();
    /// <summary>
    /// Group 1 keeps the key prefix, and the value up to the next quote, comma or semicolon becomes
    /// ***. For example, {"token":"abc"} becomes {"token":"***"}.
    /// </summary>
    private static readonly Regex Mascara = new(@"(?i)(token"":\""|Authorization"":\s*"")[^"",;]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Remove tokens dos logs (nunca registrar segredo em claro).</summary>
    public static string ReplaceMatches(string? texto) => texto == null
        ? string.Empty
        : Mascara.Replace(texto, m => m.Groups[1].Value + "***");

    public static void LogInfo(string msg) => Escrever("[INFO ]", msg);

    public static void LogWarning(string msg) => Escrever("[WARN ]", msg);

    public static void LogError(string msg, Exception? ex = null)
        => Escrever("[ERROR]", ex == null ? msg : msg + " | " + ex.GetType().Name + " | " + ex.Message);

    private static void Escrever(string nivel, string msg)
    {
        try
        {
            lock (Trava)
            {
                Directory.CreateDirectory(AppPaths.PastaLogs);
                var p = Path.Combine(AppPaths.PastaLogs, "BEM-Launcher.log");
                var fi = new FileInfo(p);
                // The size is checked before appending, so the file can go past 2 MB by one line.
                // Only one older copy (.1) is kept, and each rotation overwrites it.
                if (fi.Exists && fi.Length > 2 * 1024 * 1024)        // rotação > 2 MB
                {
                    File.Copy(p, p + ".1", overwrite: true);
                    File.Delete(p);
                }
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {nivel} {ReplaceMatches(msg)}{Environment.NewLine}");
            }
        }
        catch
        {
            // log nunca derruba o app
        }
    }
}
