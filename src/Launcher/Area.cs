using System.Text.Json.Serialization;

namespace Launcher;

/// <summary>Um servidor do jogo.</summary>
internal sealed class Area
{
    [JsonPropertyName("id")] public int AreaId { get; set; }
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    /// <summary>The server's character-service address; null makes callers use the default one.</summary>
    [JsonPropertyName("quest")] public string? Quest { get; set; }
    [JsonIgnore] public bool Online { get; set; }
    [JsonIgnore] public bool EstadoConhecido { get; set; }
    [JsonIgnore] public int Jogadores { get; set; }
}
