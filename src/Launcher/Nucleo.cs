/*
 * Resolves the launcher's folder and file locations and turns configuration files plus
 * command-line arguments into a LaunchOptions object. AppPaths builds its paths from the
 * executable's base directory or the per-user roaming and local application-data folders, joined
 * with names taken from StringTable. Parse reads key=value lines from a file beside the
 * executable, then from one under Roaming, then the arguments. Later sources overwrite earlier
 * keys, so arguments win. A value that fails validation is ignored and its field keeps its
 * default.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using App.Resources;

namespace Launcher;

internal static class AppPaths
{
    public static string PastaApp
        => AppContext.BaseDirectory;

    public static string PastaUi
        => Path.Combine(PastaApp, StringTable.Bf());

    public static string Roaming
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.BG());

    public static string Local
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.BG());

    public static string ArquivoConfig
        => Path.Combine(Roaming, StringTable.Bg());

    public static string ArquivoContas
        => Path.Combine(Roaming, StringTable.BH());

    public static string PastaWebView
        => Path.Combine(Local, StringTable.Bh());

    public static string PastaCopiasJogo
        => Path.Combine(Local, StringTable.BI());

    public static string PastaChaves
        => Path.Combine(Local, StringTable.Bi());

    public static string PastaLogs
        => Path.Combine(Local, StringTable.BJ());

    public static Version Versao
        => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(5, 5, 0, 0);

    public static string VersaoTexto
        => Versao.ToString(4);
}



internal sealed class LaunchOptions
{
    public string Url = DefaultUrl;
    public string FallbackUrl = DefaultUrlWithSuffix;
    public string Folder;
    public bool StartMinimized;
    public int Port;
    public bool TokenInArguments;
    public bool Offline;
    public int FirstCopyNumber = 1;
    public Size WindowSize = Size.Empty;

    public static readonly string DefaultUrl = StringTable.Br();
    public static readonly string DefaultUrlWithSuffix = $"{DefaultUrl}{StringTable.BS()}";

    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        // Keys compare case-insensitively, so a key spelled with different casing in a file and in
        // an argument is the same key and the later one wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var configFiles = new List<string>
        {
            Path.Combine(AppPaths.PastaApp,  StringTable.Bj()),
            Path.Combine(AppPaths.Roaming,   StringTable.Bj())
        };

        foreach (var file in configFiles)
        {
            if (!File.Exists(file)) continue;
            foreach (var line in File.ReadAllLines(file))
            {
                var trimmed = line.Trim();
                // Blank lines and lines starting with '#' or ';' are skipped. Because eq must be
                // above zero, lines with no '=' or with '=' first are ignored too.
                if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';')) continue;
                var eq = trimmed.IndexOf('=');
                if (eq > 0) values[trimmed[..eq].Trim()] = trimmed[(eq + 1)..].Trim();
            }
        }

        foreach (var arg in args)
        {
            // Leading '-' and '/' are stripped, so "--k=v", "/k=v" and "k=v" are equivalent. A
            // bare argument is stored with StringTable.BK() as its value.
            var key = arg.TrimStart('-', '/');
            var eqIndex = key.IndexOf('=');
            // Splits at the first '=' only; unlike file lines, neither side is trimmed.
            if (eqIndex > 0) values[key[..eqIndex]] = key[(eqIndex + 1)..];
            else             values[key] = StringTable.BK();
        }

        if (values.TryGetValue(StringTable.Bk(), out var url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            if (uri.Scheme == StringTable.BL() || uri.Scheme == StringTable.Bl())
                options.Url = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + StringTable.af();

        if (values.TryGetValue(StringTable.BM(), out var fallback))
        {
            // Either sentinel value (the second matched ignoring case) disables the fallback. A
            // third scheme is allowed here, and AbsoluteUri keeps any query.
            if (fallback == StringTable.Bm() || fallback.Equals(StringTable.BN(), StringComparison.OrdinalIgnoreCase))
                options.FallbackUrl = null;
            else if (Uri.TryCreate(fallback, UriKind.Absolute, out var fallbackUri))
            {
                if (fallbackUri.Scheme == StringTable.BL() || fallbackUri.Scheme == StringTable.Bl() || fallbackUri.Scheme == StringTable.Bn())
                    options.FallbackUrl = fallbackUri.AbsoluteUri.TrimEnd('/') + StringTable.af();
            }
        }

        if (values.TryGetValue(StringTable.BI(), out var folder) && folder.Length > 0)
            options.Folder = Path.GetFullPath(folder);

        // These flags depend only on the key being present, so any value, even "k=0", turns them
        // on.
        options.StartMinimized = values.ContainsKey(StringTable.BO());
        options.TokenInArguments = values.ContainsKey(StringTable.Bo());
        options.Offline = values.ContainsKey(StringTable.BP());

        // Only 1 through SessionManager.MaxSessions is accepted; anything else leaves the first
        // copy at 1.
        if (values.TryGetValue(StringTable.Bp(), out var numberText) && int.TryParse(numberText, out var number) && number >= 1 && number <= SessionManager.MaxSessions)
            options.FirstCopyNumber = number;

        if (values.TryGetValue(StringTable.BQ(), out var sizeText))
        {
            var match = Regex.Match(sizeText, StringTable.Bq());
            // Group 1 becomes the width and group 2 the height; without a match the size stays
            // Size.Empty.
            if (match.Success) options.WindowSize = new Size(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
        }

        // Ports 1025 through 65534 are accepted, except 8765; otherwise Port stays 0.
        if (values.TryGetValue(StringTable.BR(), out var portText)
            && int.TryParse(portText, out var port)
            && port > 1024 && port < 65535 && port != 8765)
            options.Port = port;

        return options;
    }
}
