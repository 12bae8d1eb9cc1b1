namespace Launcher;

/// <summary>
/// Members look up a tab by its integer index rather than by its GameSession.
/// </summary>
internal interface ITabLookup
{
    string GetTitle(int tabIndex);
    string GetTabKey(int tabIndex);
    string GetIcon(int tabIndex);
    void Refresh(int tabIndex);
}

internal interface ITabHost
{
    UserSettings Config { get; }
    GameHostPanel CreateTab(GameSession session);
    void CloseTab(GameSession session);
    void Reset();
    System.Threading.Tasks.Task<string> LoadTitleAsync(Account account, bool force);
    /// <summary>
    /// These three are read-only here; the interface gives no setter.
    /// </summary>
    string AbaAtiva { get; }
    bool EmFoco { get; }
    bool Escondido { get; }
}
