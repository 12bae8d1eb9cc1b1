namespace Launcher;

/// <summary>Uma conta do jogo guardada no launcher.</summary>
internal sealed class Account
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Login { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>The remembered password; null when not remembered, or after the server refused it.</summary>
    public string? Senha { get; set; }
    public bool Lembrar { get; set; }
    public string? Token { get; set; }
    /// <summary>Unix seconds.</summary>
    public long TokenExpira { get; set; }
    /// <summary>The account's id on the server, sent with every game call.</summary>
    public string UHash { get; set; } = "";
    public string? Apelido { get; set; }
    public int Nivel { get; set; }
    public bool Menino { get; set; } = true;
    public int Poder { get; set; }
    public int UltimoServidor { get; set; }
    public DateTime UltimoAcesso { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool TokenValido => Token != null && TokenExpira > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Can sign in without asking: a valid token or a remembered password.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool PodeEntrarSozinha => TokenValido || !string.IsNullOrEmpty(Senha);
}
