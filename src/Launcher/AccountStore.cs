using System.Text.Json;

namespace Launcher;

/// <summary>As contas salvas em AppPaths.ArquivoContas.</summary>
internal sealed class AccountStore
{
    private static readonly JsonSerializerOptions JsonOpcoes = new() { WriteIndented = true };

    public List<Account> Lista { get; set; } = new();

    public static AccountStore Load()
    {
        try
        {
            // A missing file, invalid JSON or a null result all give an empty store.
            if (File.Exists(AppPaths.ArquivoContas))
            {
                var contas = JsonSerializer.Deserialize<AccountStore>(File.ReadAllText(AppPaths.ArquivoContas), JsonOpcoes);
                if (contas != null)
                {
                    contas.Lista ??= new();
                    return contas;
                }
            }
        }
        catch (Exception ex) { Log.LogError("Contas.Carregar", ex); }
        return new AccountStore();
    }

    // Grava em um arquivo temporário e só substitui ao final, como UserSettings.Save.
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Roaming);
            var temporario = AppPaths.ArquivoContas + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(this, JsonOpcoes));
            File.Move(temporario, AppPaths.ArquivoContas, overwrite: true);
        }
        catch (Exception ex) { Log.LogError("Contas.Salvar", ex); }
    }

    public Account? FindById(string? id) => id == null ? null : Lista.FirstOrDefault(c => c.Id == id);

    public void Remove(string? id)
    {
        if (Lista.RemoveAll(c => c.Id == id) > 0) Save();
    }

    /// <summary>A conta desse login, criada ou atualizada; a senha só fica quando lembrar.</summary>
    public Account RegisterLogin(string login, string senha, bool lembrar, string token, string uhash, string nome)
    {
        var conta = Lista.FirstOrDefault(c => string.Equals(c.Login, login, StringComparison.OrdinalIgnoreCase));
        if (conta == null)
        {
            conta = new Account();
            Lista.Add(conta);
        }
        conta.Login = login;
        conta.Nome = nome;
        conta.Lembrar = lembrar;
        conta.Senha = lembrar ? senha : null;
        conta.Token = token;
        // Same local expiry as a renewal in MainForm.LoadTokenAsync: 11.5 hours ahead.
        conta.TokenExpira = DateTimeOffset.UtcNow.AddHours(11.5).ToUnixTimeSeconds();
        conta.UHash = uhash;
        conta.UltimoAcesso = DateTime.Now;
        Save();
        return conta;
    }
}
