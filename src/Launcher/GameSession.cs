/*
 * Holds the state of one launched game instance. This covers the account and area it runs for, its
 * process, window handle and host panel, and its status and messages. It also keeps flags and
 * last-sent values that other launcher code reads and updates while the session lives.
 */
using System.Diagnostics;
using App.Resources;

namespace Launcher;

internal sealed class GameSession
{
    /// <summary>
    /// Fixed once per instance: the first ten characters of a new Guid, formatted with a table
    /// string.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString(StringTable.cy()).Substring(0, 10);

    public string SessionId => id;

    public Account Conta { get; init; } = null!;

    public Area Servidor { get; set; } = null!;

    public int Numero { get; set; }

    public Process? Processo { get; set; }

    public nint Janela { get; set; }

    public GameHostPanel Host { get; set; } = null!;

    public DravoLin.EstadoSessao Estado { get; set; }

    public string Mensagem { get; set; } = null!;

    public string AcaoErro { get; set; } = StringTable.cZ();

    public string ArquivoChave { get; set; } = null!;

    public string Pasta { get; set; } = null!;

    public string EscalaEnviada { get; set; } = null!;

    public bool FechandoPeloLauncher { get; set; }

    public bool Recarregando { get; set; }

    public bool? MudoEnviado { get; set; }

    public int? SegundoPlanoEnviado { get; set; }

    public bool Rodou { get; set; }

    public DateTime Inicio { get; set; } = DateTime.Now;

    public List<DateTime> Reconexoes { get; } = [];

    /// <summary>
    /// Shows the account's Apelido when it has visible text; a null, empty or whitespace Apelido
    /// falls back to Nome.
    /// </summary>
    public string Titulo => string.IsNullOrWhiteSpace(Conta.Apelido) ? Conta.Nome : Conta.Apelido;
}
