namespace Launcher;

/// <summary>As configurações de início do Windows Forms que o modelo do .NET gera, na forma do net48.</summary>
internal static class Bootstrapper
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
