using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Launcher;

/// <summary>Cliente HTTP do servidor do jogo: JSON nos dois sentidos; falhas viram ApiException com o status.</summary>
internal sealed class RemoteClient(string baseAddress)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal sealed record Personagem(string? Apelido, int Nivel, bool Menino, int Poder);

    public string Base { get; } = baseAddress;

    public string Resolve(string caminho) => Base + caminho.TrimStart('/');

    public async Task<(string token, string uhash, string nome)> LoginAsync(string login, string senha)
    {
        var r = await EnviarAsync(HttpMethod.Post, Resolve("api/login"), new { login, senha });
        return ((string)r!["token"]!, (string)r["uhash"]!, (string)r["nome"]!);
    }

    public async Task<List<Area>> LoadAreasAsync()
        => (await EnviarAsync(HttpMethod.Get, Resolve("api/areas"), null)).Deserialize<List<Area>>() ?? new();

    /// <summary>Online e jogadores pelo serviço do servidor; sem resposta o estado fica desconhecido.</summary>
    public static async Task RefreshStatusAsync(Area area)
    {
        try
        {
            if (area.Quest == null) throw new ApiException("sem endereço", 0, -1);
            var r = await EnviarAsync(HttpMethod.Get, area.Quest.TrimEnd('/') + "/estado", null);
            area.Online = (bool?)r?["online"] ?? false;
            area.Jogadores = (int?)r?["jogadores"] ?? 0;
            area.EstadoConhecido = true;
        }
        catch (Exception ex)
        {
            area.Online = false;
            area.EstadoConhecido = false;
            Log.LogWarning("Servidor " + area.AreaId + ": " + ex.Message);
        }
    }

    /// <summary>O personagem da conta nesse serviço, ou null quando não há.</summary>
    public static async Task<Personagem?> FindCharacterAsync(string quest, string uhash)
    {
        try
        {
            var r = await EnviarAsync(HttpMethod.Get, quest.TrimEnd('/') + "/personagem?uhash=" + Uri.EscapeDataString(uhash), null);
            return new Personagem((string?)r?["apelido"], (int?)r?["nivel"] ?? 0, (bool?)r?["menino"] ?? true, (int?)r?["poder"] ?? 0);
        }
        catch (ApiException e) when (e.Status == 404) { return null; }
    }

    /// <summary>Um nome aleatório para o gênero.</summary>
    public static async Task<string?> FetchRandomNameAsync(string endereco, bool menino)
        => (string?)(await EnviarAsync(HttpMethod.Get, endereco.TrimEnd('/') + "/nome?menino=" + (menino ? "true" : "false"), null))?["nome"];

    /// <summary>Cria o personagem: 401 quando o token venceu, 409 quando o nome já existe.</summary>
    public Task CreateCharacterAsync(string uhash, int area, string token, string nome, bool menino)
        => EnviarAsync(HttpMethod.Post, Resolve("api/personagem"), new { uhash, area, token, nome, menino });

    /// <summary>O token com que o jogo abre; 401 (SessaoVencida) quando o token de entrada venceu.</summary>
    public async Task<string> RequestTokenAsync(string uhash, int area, string token)
        => (string)(await EnviarAsync(HttpMethod.Post, Resolve("api/jogo"), new { uhash, area, token }))!["token"]!;

    public async Task ReportEventAsync(string uhash, string token, Evidencia.ForbiddenProcess achado)
    {
        // Callers do not await this, so a failure is only logged.
        try { await EnviarAsync(HttpMethod.Post, Resolve("api/evento"), new { uhash, token, tipo = achado.Tipo, texto = achado.Texto, detalhe = achado.Detalhe }); }
        catch (Exception ex) { Log.LogWarning("Evento: " + ex.Message); }
    }

    /// <summary>Os links do site: chave → endereço.</summary>
    public async Task<Dictionary<string, string>> GetSiteDataAsync()
        => (await EnviarAsync(HttpMethod.Get, Resolve("api/site"), null)).Deserialize<Dictionary<string, string>>() ?? new();

    private static async Task<JsonNode?> EnviarAsync(HttpMethod metodo, string endereco, object? corpo)
    {
        using var pedido = new HttpRequestMessage(metodo, endereco);
        if (corpo != null) pedido.Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
        using var resposta = await Http.SendAsync(pedido);
        string texto = await resposta.Content.ReadAsStringAsync();
        JsonNode? json = null;
        try { json = texto.Length > 0 ? JsonNode.Parse(texto) : null; } catch (JsonException) { }
        if (!resposta.IsSuccessStatusCode)
        {
            var erro = json as JsonObject;
            throw new ApiException((string?)erro?["erro"] ?? resposta.ReasonPhrase ?? resposta.StatusCode.ToString(), (int)resposta.StatusCode, (int?)erro?["codigo"] ?? 0);
        }
        return json;
    }
}
