namespace Launcher;

/// <summary>
/// The game copy folders, looked up by a session's copy number.
/// </summary>
internal interface ITabLookup
{
    string PrepareFolder(int copyNumber);
    string GetFolderName(int copyNumber);
    string GetFolder(int copyNumber);
    void RecreateFolder(int copyNumber);
}

internal interface ITabHost
{
    UserSettings Config { get; }
    GameHostPanel CreateTab(GameSession session);
    void CloseTab(GameSession session);
    void RefreshTabs();
    System.Threading.Tasks.Task<string> LoadTokenAsync(Account account, bool force);
    /// <summary>
    /// These three are read-only here; the interface gives no setter.
    /// </summary>
    string AbaAtiva { get; }
    bool EmFoco { get; }
    bool Escondido { get; }
}
