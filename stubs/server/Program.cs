// A plain stand-in for the game's server: the command line that runs Stubs.ServidorFalso until killed.
// servidor.exe [--porta N] [--dados contas.json] [--jogo dd1.exe] [--vida-token SEGUNDOS]
using Stubs;

string? Opcao(string nome) => Array.IndexOf(args, nome) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var servidor = new ServidorFalso(int.Parse(Opcao("--porta") ?? "8790"),
    Opcao("--dados") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "contas.json"), Opcao("--jogo"));
if (Opcao("--vida-token") is string vida)
    servidor.VidaToken = TimeSpan.FromSeconds(double.Parse(vida, System.Globalization.CultureInfo.InvariantCulture));
servidor.Start();
Console.WriteLine("servidor " + servidor.Base);
Thread.Sleep(Timeout.Infinite);
