// A plain stand-in for the game's server: the calls RemoteClient makes and the game data AppInfo
// downloads, on 127.0.0.1, with accounts and areas from a small data file and real checks.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class ServidorFalso : IDisposable
{
    static readonly string[] Silabas = ["dra", "vo", "lin", "ka", "ro", "mi", "te", "bal", "su", "ne"];
    static readonly string[] FinaisMenino = ["or", "an", "us", "im", "ok"];
    static readonly string[] FinaisMenina = ["a", "ia", "ela", "ina", "ise"];

    readonly HttpListener ouvinte = new();
    readonly JsonArray contas, areas;
    readonly string? jogoExe;
    readonly Dictionary<string, (string UHash, DateTime Expira)> tokens = [];
    readonly Dictionary<(string Area, string UHash), JsonObject> personagens = [];
    readonly Random sorteio = new();
    byte[]? zip;
    string shaExe = "";

    public string Base { get; }
    public TimeSpan VidaToken { get; set; } = TimeSpan.FromHours(12);
    public bool ShaErrado { get; set; }
    public List<string> Eventos { get; } = [];

    public ServidorFalso(int porta, string arquivoDados, string? jogoExe)
    {
        Base = $"http://127.0.0.1:{porta}/";
        var dados = JsonNode.Parse(File.ReadAllText(arquivoDados))!;
        contas = dados["contas"]!.AsArray();
        areas = dados["areas"]!.AsArray();
        this.jogoExe = jogoExe;
        ouvinte.Prefixes.Add(Base);
    }

    public void Start()
    {
        if (jogoExe != null)
        {
            byte[] exe = File.ReadAllBytes(jogoExe);
            shaExe = Sha(exe);
            using var memoria = new MemoryStream();
            using (var arquivo = new ZipArchive(memoria, ZipArchiveMode.Create, true))
            using (var entrada = arquivo.CreateEntry("dd1.exe").Open())
                entrada.Write(exe, 0, exe.Length);
            zip = memoria.ToArray();
        }
        ouvinte.Start();
        new Thread(Ouvir) { IsBackground = true }.Start();
    }

    public void Dispose() => ouvinte.Close();

    void Ouvir()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = ouvinte.GetContext(); }
            catch (Exception) { return; }
            try { Atender(ctx); }
            catch (Exception e) { Console.WriteLine("erro " + e.Message); }
        }
    }

    void Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string caminho = req.Url!.AbsolutePath;
        int status = 200;
        byte[] corpo;
        string tipo = "application/json; charset=utf-8";
        if (caminho.EndsWith("/jogo.zip") && zip != null)
            (corpo, tipo) = (zip, "application/zip");
        else if (req.HttpMethod == "GET" && caminho.StartsWith("/social/"))
            (corpo, tipo) = (Encoding.UTF8.GetBytes(caminho), "text/plain; charset=utf-8");
        else
        {
            JsonNode resposta;
            try { (status, resposta) = Rotear(req, caminho); }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                (status, resposta) = Erro(400, "pedido inválido");
            }
            corpo = Encoding.UTF8.GetBytes(resposta.ToJsonString());
        }
        Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} {status}");
        var res = ctx.Response;
        res.StatusCode = status;
        res.ContentType = tipo;
        res.ContentLength64 = corpo.Length;
        res.OutputStream.Write(corpo, 0, corpo.Length);
        res.Close();
    }

    (int, JsonNode) Rotear(HttpListenerRequest req, string caminho)
    {
        if (caminho.EndsWith("/manifesto.json"))
            return zip == null ? Erro(404, "sem dados do jogo") : (200, Manifesto());
        var partes = caminho.Trim('/').Split('/');
        if (req.HttpMethod == "GET" && partes.Length == (partes[0] == "q" ? 3 : 2) && partes[0] is "dw2" or "q")
        {
            string id = partes[0] == "dw2" ? areas[0]!["id"]!.ToString() : partes[1];
            var area = Area(id);
            if (area == null)
                return Erro(404, "área desconhecida");
            return partes[partes.Length - 1] switch
            {
                "estado" => (200, new JsonObject { ["online"] = area["online"]!.GetValue<bool>(), ["jogadores"] = area["jogadores"]!.GetValue<int>() }),
                "personagem" => personagens.TryGetValue((id, req.QueryString["uhash"] ?? ""), out var p) ? (200, p.DeepClone()) : Erro(404, "sem personagem"),
                "nome" => (200, new JsonObject { ["nome"] = NomeAleatorio(req.QueryString["menino"] != "false") }),
                _ => Erro(404, "não encontrado"),
            };
        }
        return (req.HttpMethod, caminho) switch
        {
            ("POST", "/api/login") => Entrar(Corpo(req)),
            ("GET", "/api/areas") => (200, new JsonArray(areas.Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a!["id"]!.GetValue<int>(), ["nome"] = a["nome"]!.ToString(), ["quest"] = Base + "q/" + a["id"],
            }).ToArray())),
            ("POST", "/api/personagem") => Criar(Corpo(req)),
            ("POST", "/api/jogo") => TokenValido(Corpo(req)) ? (200, new JsonObject { ["token"] = Guid.NewGuid().ToString("N") }) : Erro(401, "token inválido"),
            ("POST", "/api/evento") => Evento(Corpo(req)),
            ("GET", "/api/site") => (200, new JsonObject
            {
                ["forum"] = Base + "social/forum", ["discord"] = Base + "social/discord", ["wiki"] = Base + "social/wiki",
            }),
            _ => Erro(404, "não encontrado"),
        };
    }

    static JsonObject Corpo(HttpListenerRequest req)
    {
        using var leitor = new StreamReader(req.InputStream, Encoding.UTF8);
        return JsonNode.Parse(leitor.ReadToEnd())!.AsObject();
    }

    static (int, JsonNode) Erro(int status, string erro) => (status, new JsonObject { ["erro"] = erro, ["codigo"] = status });

    static string Texto(JsonObject corpo, string nome) => corpo[nome]?.ToString() ?? "";

    JsonNode? Area(string id) => areas.FirstOrDefault(a => a!["id"]!.ToString() == id);

    (int, JsonNode) Entrar(JsonObject corpo)
    {
        var conta = contas.FirstOrDefault(c => Texto(c!.AsObject(), "login") == Texto(corpo, "login") && Texto(c!.AsObject(), "senha") == Texto(corpo, "senha"));
        if (conta == null)
            return Erro(401, "login ou senha errados");
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = (conta["uhash"]!.ToString(), DateTime.UtcNow + VidaToken);
        return (200, new JsonObject { ["token"] = token, ["uhash"] = conta["uhash"]!.ToString(), ["nome"] = conta["nome"]!.ToString() });
    }

    bool TokenValido(JsonObject corpo)
        => tokens.TryGetValue(Texto(corpo, "token"), out var t) && t.UHash == Texto(corpo, "uhash") && t.Expira > DateTime.UtcNow;

    (int, JsonNode) Criar(JsonObject corpo)
    {
        if (!TokenValido(corpo))
            return Erro(401, "token inválido");
        string area = Texto(corpo, "area"), nome = Texto(corpo, "nome");
        if (Area(area) == null)
            return Erro(404, "área desconhecida");
        if (personagens.Any(p => p.Key.Area == area && string.Equals(p.Value["apelido"]!.ToString(), nome, StringComparison.OrdinalIgnoreCase)))
            return Erro(409, "nome em uso");
        personagens[(area, Texto(corpo, "uhash"))] = new JsonObject
        {
            ["apelido"] = nome, ["nivel"] = 1, ["menino"] = corpo["menino"]?.GetValue<bool>() ?? true, ["poder"] = 0,
        };
        return (200, new JsonObject());
    }

    (int, JsonNode) Evento(JsonObject corpo)
    {
        string linha = $"EVENTO {Texto(corpo, "uhash")} {Texto(corpo, "tipo")} {Texto(corpo, "texto")} {Texto(corpo, "detalhe")}";
        lock (Eventos)
            Eventos.Add(linha);
        Console.WriteLine(linha);
        return (200, new JsonObject());
    }

    string NomeAleatorio(bool menino)
    {
        string nome = Silabas[sorteio.Next(Silabas.Length)] + Silabas[sorteio.Next(Silabas.Length)]
            + (menino ? FinaisMenino[sorteio.Next(FinaisMenino.Length)] : FinaisMenina[sorteio.Next(FinaisMenina.Length)]);
        return char.ToUpperInvariant(nome[0]) + nome.Substring(1);
    }

    JsonObject Manifesto() => new()
    {
        ["versao"] = "1.3.12", ["arquivo"] = "jogo.zip", ["tamanho"] = zip!.Length,
        ["sha256"] = ShaErrado ? new string('0', 64) : Sha(zip), ["arquivos"] = new JsonObject { ["dd1.exe"] = shaExe },
    };

    static string Sha(byte[] dados)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", "");
    }
}
