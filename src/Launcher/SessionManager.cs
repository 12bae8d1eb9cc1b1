/*
 * Runs and tracks up to MaxSessions game client processes, each tied to an account and a server
 * and shown in a tab of tabHost. OpenSession and ReopenSession start StartSessionAsync, which runs
 * the process scan, gets a token, picks a copy number, checks the copy folder and starts the
 * executable. A 400 ms timer then polls for the game window and embeds it. Process exits are
 * posted back through the captured synchronization context to OnProcessExit, which relaunches,
 * removes or marks the session as failed. Later setting changes reach a running game by starting
 * the same executable again with option arguments through RunLauncher.
 */
using System.Diagnostics;
using System.Text;
using App.Resources;
using DravoLin;

namespace Launcher;

internal sealed class SessionManager
{
    /// <summary>
    /// Caps both the number of open sessions and the highest copy number FindFreeNumber will try.
    /// </summary>
    public const int MaxSessions = 9;

    private readonly ITabHost tabHost;
    private readonly RemoteClient client;
    private readonly ITabLookup copies;
    private readonly LaunchOptions options;
    private readonly AppInfo appInfo;
    /// <summary>
    /// Process.Exited is raised on a pool thread, so exit handling is posted through this context
    /// to run where the manager was created. If no context is current, a new
    /// WindowsFormsSynchronizationContext is created instead.
    /// </summary>
    private readonly System.Threading.SynchronizationContext syncContext;
    /// <summary>
    /// Forms timer whose ticks run on the message loop. It drives CheckWindows every 400 ms from
    /// construction onward.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// The single session list. Lista returns this same instance, not a copy. After each await,
    /// membership in it is the test for whether the session was closed in the meantime.
    /// </summary>
    private readonly List<GameSession> sessions = [];

    public List<GameSession> Lista => sessions;

    public SessionManager(ITabHost tabHost, RemoteClient client, ITabLookup copies, LaunchOptions options, AppInfo appInfo)
    {
        this.tabHost = tabHost;
        this.client = client;
        this.copies = copies;
        this.options = options;
        this.appInfo = appInfo;
        this.syncContext = System.Threading.SynchronizationContext.Current
            ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        this.timer = new System.Windows.Forms.Timer { Interval = 400 };
        this.timer.Tick += this.OnTimerTick;
        this.timer.Start();
        // Key files left by earlier runs are removed before any session can write a new one.
        CleanKeyFolder();
    }

    public GameSession? FindByAccount(string accountId) => Lista.FirstOrDefault(session => session.Conta.Id == accountId);

    public GameSession? FindById(string sessionId) => Lista.FirstOrDefault(session => session.SessionId == sessionId);

    public int Abertas => Lista.Count;

    /// <summary>Abre uma sessão para a conta no servidor. Se a conta já tem uma aberta, devolve ela.</summary>
    public GameSession OpenSession(Account account, Area server)
    {
        // Opening is idempotent per account: a second call returns the existing session in
        // whatever state it is, even Erro, without starting anything.
        var session = FindByAccount(account.Id);
        if (session != null)
        {
            return session;
        }

        // Checked after the duplicate lookup, so an account that already has a session still gets
        // it at the limit. With 9 sessions open, a tenth account throws.
        if (Lista.Count >= MaxSessions)
        {
            throw new ApiException($"{StringTable.cz()}{MaxSessions}{StringTable.DA()}", 0, -1);
        }

        session = new GameSession
        {
            Conta = account,
            Servidor = server,
            Estado = EstadoSessao.Abrindo,
            Mensagem = StringTable.Da()
        };
        // The tab is created before the session joins the list, so the host is already set when
        // the first refresh runs.
        session.Host = tabHost.CreateTab(session);
        Lista.Add(session);
        tabHost.RefreshTabs();
        // Not awaited: the caller gets the session while it is still Abrindo. Launch failures show
        // up on the session through SetError, not as exceptions here.
        StartSessionAsync(session, false);
        return session;
    }

    public void ReopenSession(string sessionId)
    {
        var session = FindById(sessionId);
        // Only failed sessions are restarted. Any other state is ignored, so a loading or running
        // session is never launched twice.
        if (session == null || session.Estado != EstadoSessao.Erro)
        {
            return;
        }

        session.Estado = EstadoSessao.Abrindo;
        session.Mensagem = StringTable.Da();
        tabHost.RefreshTabs();
        StartSessionAsync(session, false);
    }

    private async Task StartSessionAsync(GameSession session, bool isRelaunch)
    {
        // Cleared at every start. FindGameWindow sets it again only once the game window has been
        // found.
        session.Rodou = false;
        try
        {
            // The scan runs on the thread pool. The alert text and the found process are read only
            // after it completes.
            await Task.Run(() => IntegrityChecker.ScanProcesses());
            string? alert = IntegrityChecker.BuildAlertMessage();

            if (alert != null)
            {
                Evidencia.ForbiddenProcess? found = IntegrityChecker.Achado;

                if (found != null)
                {
                    // The event is reported only when the account has a token, and the call is not
                    // awaited.
                    if (session.Conta?.Token != null)
                    {
                        client.ReportEventAsync(session.Conta.UHash, session.Conta.Token, found);
                    }
                }

                SetError(session, alert, StringTable.cZ());
                return;
            }

            // The first attempt passes false. Only the expired-session retry below passes true.
            string? signInToken = await tabHost.LoadTokenAsync(session.Conta, false);
            if (signInToken == null)
            {
                SetError(session, StringTable.fv(), StringTable.fW());
                return;
            }

            string? token = null;
            bool expired = false;
            // Only an expired-session error is caught here. The sign-in token is then loaded again
            // with the forced flag and the token is requested once more; a second failure goes to
            // the outer handlers.
            try
            {
                token = await client.RequestTokenAsync(session.Conta.UHash, session.Servidor.AreaId, signInToken);
            }
            catch (ApiException ex) when (ex.SessaoVencida)
            {
                expired = true;
            }

            if (expired)
            {
                signInToken = await tabHost.LoadTokenAsync(session.Conta, true);
                if (signInToken == null)
                {
                    SetError(session, StringTable.fv(), StringTable.fW());
                    return;
                }

                token = await client.RequestTokenAsync(session.Conta.UHash, session.Servidor.AreaId, signInToken);
            }

            // If the session was closed while the token request ran, it is dropped silently and
            // nothing is launched.
            if (!Lista.Contains(session))
            {
                return;
            }

            // A fresh start always searches for a number. A relaunch keeps its number unless it is
            // still 0. For example, a crashed copy 3 relaunches as 3. ReopenSession searches
            // again, but FindFreeNumber ignores the session's own number, so 3 is chosen again if
            // no lower free number exists.
            if (session.Numero == 0 || !isRelaunch)
            {
                session.Numero = FindFreeNumber(session);
            }

            session.Mensagem = isRelaunch ? StringTable.DL() : StringTable.fw();
            tabHost.RefreshTabs();

            // Copied to a local so the pool lambda captures a fixed value.
            int number = session.Numero;
            string? folder = await Task.Run(() => copies.PrepareFolder(number));
            if (!Lista.Contains(session))
            {
                return;
            }

            // May return a different folder after a rebuild, or null after SetError has already
            // marked the session.
            folder = await PrepareGameFolderAsync(session, number, folder);
            if (folder == null || !Lista.Contains(session))
            {
                return;
            }

            ProcessStartInfo startInfo = new(Path.Combine(folder, StringTable.Dd()))
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            };

            // Arguments come from an iterator, so enumerating them here also writes the key file
            // and records the sent mute, scale and background values on the session.
            foreach (string argument in BuildLaunchArguments(session, token))
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Resetting the window handle makes CheckWindows search for the new process's window.
            // Clearing the flag keeps this process's exit from being treated as a
            // launcher-requested close.
            session.Janela = 0;
            session.FechandoPeloLauncher = false;
            session.Pasta = folder;

            Process process = new()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            // The handler is attached before Start and captures this process, so OnProcessExit can
            // tell an exit of an older, replaced process from the current one.
            process.Exited += (sender, args) => syncContext.Post(state => OnProcessExit(session, process), null);

            process.Start();
            // Registered with window 0 for now. FindGameWindow registers the process again with
            // its window handle.
            Evidencia.RegistrarJogo(process.Id, 0);
            ProcessJob.ConfineProcess(process);

            session.Processo = process;
            session.Inicio = DateTime.Now;
            // Carregando together with Inicio starts the 60 second window timeout checked in
            // FindGameWindow.
            session.Estado = EstadoSessao.Carregando;
            session.Mensagem = isRelaunch ? StringTable.DL() : StringTable.fX();
            Log.LogInfo($"{StringTable.DC()}{session.Numero}{StringTable.X()}{session.Titulo}{StringTable.fx()}{process.Id}{(isRelaunch ? StringTable.fY() : StringTable.y())}");
            tabHost.RefreshTabs();
        }
        catch (ApiException ex)
        {
            // API errors show their own message to the user.
            SetError(session, ex.Message, StringTable.cZ());
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its stack and shown with a generic message.
            Log.LogError(StringTable.DC() + session.Titulo + StringTable.fy(), ex);
            SetError(session, StringTable.fZ(), StringTable.cZ());
        }
    }

    private async Task<string?> PrepareGameFolderAsync(GameSession session, int number, string folder)
    {
        // Used only for the timing in the success log.
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Zero changed files means the copy matches and is used at once. Otherwise copy 1 is
        // updated through appInfo and higher copies through copies.RecreateFolder, then checked a second
        // time.
        List<string> changed = await Task.Run(() => appInfo.ArquivosDiferentes(folder, number));

        if (changed.Count == 0)
        {
            if (appInfo.Manifesto != null)
            {
                Log.LogInfo($"{StringTable.DC()}{number}{StringTable.fR()}{appInfo.Manifesto.Arquivos.Count}{StringTable.Z()}{stopwatch.ElapsedMilliseconds}{StringTable.fr()}");
            }

            return folder;
        }

        Log.LogWarning($"{StringTable.DC()}{number}{StringTable.fS()}{string.Join(StringTable.Z(), changed.Take(5))}{StringTable.EN()}");
        session.Mensagem = StringTable.fs();
        tabHost.RefreshTabs();

        try
        {
            if (number > 1)
            {
                await Task.Run(() => copies.RecreateFolder(number));
            }
            else
            {
                // Progress reports are discarded and the update cannot be cancelled.
                await appInfo.AtualizarAsync(new Progress<DownloadProgress>(progress => { }), CancellationToken.None);
            }

            folder = await Task.Run(() => copies.PrepareFolder(number));
            changed = await Task.Run(() => appInfo.ArquivosDiferentes(folder, number));
        }
        catch (Exception ex)
        {
            Log.LogError($"{StringTable.DC()}{number}{StringTable.fT()}", ex);
        }

        if (changed.Count == 0)
        {
            Log.LogInfo($"{StringTable.DC()}{number}{StringTable.ft()}");
            return folder;
        }

        Log.LogWarning($"{StringTable.DC()}{number}{StringTable.fU()}{string.Join(StringTable.Z(), changed.Take(5))}{StringTable.fu()}");
        SetError(session, StringTable.fV(), StringTable.cZ());
        // SetError has already marked the session. Null tells StartSessionAsync to stop.
        return null;
    }

    private IEnumerable<string> BuildLaunchArguments(GameSession session, string? token)
    {
        // Settings are read once, when enumeration starts.
        UserSettings settings = tabHost.Config;
        // The newer argument layout is used only when TokenInArguments is off and the version
        // parses as 1.3.12 or higher. For example 1.3.11 or an unparsable version gets the old
        // layout, which passes the base address and hash as separate arguments.
        bool newFormat = !options.TokenInArguments && Version.TryParse(appInfo.Versao, out Version? version) && version >= new Version(1, 3, 12);

        if (!newFormat)
        {
            // Trailing slashes are trimmed so the base address never ends with '/'.
            yield return StringTable.fl() + client.Base.TrimEnd('/');
            yield return StringTable.fM() + session.Conta.UHash;
        }

        if (options.TokenInArguments)
        {
            yield return StringTable.fm() + token;
        }
        else
        {
            // The folder is created if missing. Each file name holds the copy number and a new
            // GUID, so every launch writes a distinct file.
            Directory.CreateDirectory(AppPaths.PastaChaves);
            session.ArquivoChave = Path.Combine(AppPaths.PastaChaves,
                StringTable.fN() + session.Numero + StringTable.dw() + Guid.NewGuid().ToString(StringTable.cy()) + StringTable.Es());

            // The old layout already passed the base address and hash as arguments, so its file
            // holds only the token. The new layout puts them in the file after the token.
            string content = !newFormat ? token : token + StringTable.fn() + client.Base.TrimEnd('/')
                + StringTable.fO() + session.Conta.UHash + StringTable.fo();
            // UTF-8 without a byte-order mark, so the file starts directly with the token text.
            File.WriteAllText(session.ArquivoChave, content, new UTF8Encoding(false));
            yield return StringTable.fP() + session.ArquivoChave;
        }

        yield return StringTable.fp() + session.Numero;
        yield return StringTable.fQ() + session.Titulo;
        yield return StringTable.Fs() + (settings.Qualidade == StringTable.BT() ? StringTable.BT() : StringTable.Bt());

        // The values recorded on the session are what SyncMuteState, SyncScale and
        // SyncBackgroundState compare against, so they only send changes.
        session.MudoEnviado = ShouldMute(session);
        yield return StringTable.Db() + (session.MudoEnviado.GetValueOrDefault() ? StringTable.BK() : StringTable.Bm());
        yield return StringTable.fq();

        // Uses the host's scale when the host exists and reports one. Otherwise the scale follows
        // settings.Preencher.
        session.EscalaEnviada = session.Host?.EscalaDoApp ?? (settings.Preencher ? StringTable.bG() : StringTable.bg());
        yield return StringTable.DF() + session.EscalaEnviada;
        yield return StringTable.FT() + settings.Fps;
        yield return StringTable.Ft() + (settings.ReduzirFundo ? StringTable.BK() : StringTable.Bm());

        // At launch the active-tab test is skipped, so a new session is reduced only when the host
        // is hidden (2) or unfocused (1). With ReduzirFundo off it is 0.
        session.SegundoPlanoEnviado = settings.ReduzirFundo ? GetBackgroundLevel(session, true) : 0;
        yield return StringTable.DB() + session.SegundoPlanoEnviado;
    }

    /// <summary>
    /// Returns 2 when the host is hidden, or when the session is not the active tab and that test
    /// is not skipped. Otherwise it returns 1 when the host lacks focus, and 0 when it has it.
    /// Example: a visible, focused host with another tab active gives 2, or 0 if ignoreActiveTab is
    /// true.
    /// </summary>
    private int GetBackgroundLevel(GameSession session, bool ignoreActiveTab = false)
    {
        return tabHost.Escondido || (!ignoreActiveTab && tabHost.AbaAtiva != session.SessionId)
                ? 2
                : !tabHost.EmFoco ? 1 : 0;
    }

    public void SyncBackgroundState()
    {
        bool reduce = tabHost.Config.ReduzirFundo;
        // Only playing sessions are updated. A session still loading keeps the level it was
        // launched with until it plays and the next sync runs.
        foreach (GameSession session in Lista.Where(s => s.Estado == EstadoSessao.Jogando))
        {
            int level = reduce ? GetBackgroundLevel(session) : 0;
            if (session.SegundoPlanoEnviado != level)
            {
                session.SegundoPlanoEnviado = level;
                RunLauncher(session, StringTable.DB() + level);
            }
        }
    }

    /// <summary>
    /// False when muting is off. When it is on and MudoEscopo equals StringTable.BU(), only
    /// sessions other than the active tab are muted. Any other scope mutes every session.
    /// </summary>
    private bool ShouldMute(GameSession session)
    {
        UserSettings settings = tabHost.Config;
        return settings.Mudo
            ? settings.MudoEscopo != StringTable.BU() || tabHost.AbaAtiva != session.SessionId
            : false;
    }

    public void SyncMuteState()
    {
        // Uses the same pattern as SyncBackgroundState: the new value is stored first, then sent
        // once through RunLauncher.
        foreach (GameSession session in Lista.Where(s => s.Estado == EstadoSessao.Jogando))
        {
            bool mute = ShouldMute(session);
            if (session.MudoEnviado != mute)
            {
                session.MudoEnviado = mute;
                RunLauncher(session, StringTable.Db() + (mute ? StringTable.BK() : StringTable.Bm()));
            }
        }
    }

    /// <summary>
    /// With ReduzirFundo on, every live process except the active tab's runs at BelowNormal.
    /// Otherwise all run at Normal. The state is not checked, so loading sessions are included.
    /// </summary>
    public void ApplyProcessPriorities()
    {
        bool reduce = tabHost.Config.ReduzirFundo;
        foreach (GameSession session in Lista)
        {
            try
            {
                if (session.Processo == null || session.Processo.HasExited)
                {
                    continue;
                }

                ProcessPriorityClass priority = reduce && tabHost.AbaAtiva != session.SessionId
                    ? ProcessPriorityClass.BelowNormal
                    : ProcessPriorityClass.Normal;
                if (session.Processo.PriorityClass != priority)
                {
                    session.Processo.PriorityClass = priority;
                }
            }
            catch
            {
            }
        }
    }

    public void ReconnectSession(string sessionId)
    {
        GameSession? session = FindById(sessionId);
        if (session == null)
        {
            return;
        }

        Process? process = session.Processo;
        // Without a live process there is nothing to restart in place. Failed sessions are
        // reopened and all others are left alone.
        if (process == null || process.HasExited)
        {
            if (session.Estado == EstadoSessao.Erro)
            {
                ReopenSession(sessionId);
            }

            return;
        }

        Log.LogInfo($"{StringTable.DC()}{session.Numero}{StringTable.X()}{session.Titulo}{StringTable.Dc()}");
        // Recarregando makes OnProcessExit relaunch with the same copy number instead of removing
        // the session or treating the exit as a crash.
        session.Recarregando = true;
        session.Estado = EstadoSessao.Reconectando;
        session.Mensagem = StringTable.DD();
        session.Host?.ReleaseWindow();
        tabHost.RefreshTabs();
        RequestClose(session);
    }

    public void RunLauncher(GameSession? session, params string[] opcoes)
    {
        // Does nothing unless the session has a live process and a folder and at least one option
        // was given.
        if (session?.Processo == null || session.Processo.HasExited || session.Pasta == null || opcoes.Length == 0)
        {
            return;
        }

        try
        {
            // Starts a second instance of the game executable in the session's folder, with only
            // the given options as its arguments.
            ProcessStartInfo startInfo = new(Path.Combine(session.Pasta, StringTable.Dd()))
            {
                WorkingDirectory = session.Pasta,
                UseShellExecute = false
            };

            foreach (string option in opcoes)
            {
                startInfo.ArgumentList.Add(option);
            }

            using Process? process = Process.Start(startInfo);
            Log.LogInfo($"{StringTable.DC()}{session.Numero}{StringTable.X()}{session.Titulo}{StringTable.DE()}{string.Join(StringTable.CJ(), opcoes)}");
        }
        catch (Exception ex)
        {
            Log.LogError(StringTable.DC() + session.Titulo + StringTable.De(), ex);
        }
    }

    public void BroadcastCommand(params string[] opcoes)
    {
        // Only sessions in Jogando receive the command. Each launch failure is logged on its own.
        foreach (GameSession session in Lista.Where(s => s.Estado == EstadoSessao.Jogando))
        {
            RunLauncher(session, opcoes);
        }
    }

    public void SyncScale(GameSession? session)
    {
        // Needs a host and a playing session. The scale is sent only when it differs from the last
        // value sent.
        if (session?.Host == null || session.Estado != EstadoSessao.Jogando)
        {
            return;
        }

        string scale = session.Host.EscalaDoApp;
        if (scale != session.EscalaEnviada)
        {
            session.EscalaEnviada = scale;
            RunLauncher(session, StringTable.DF() + scale);
        }
    }

    /// <summary>
    /// Example: with FirstCopyNumber 1, other sessions holding 1 and 2, and a game already running
    /// from copy 3's folder, the result is 4. If FirstCopyNumber is above MaxSessions, the loop
    /// never runs and it throws at once.
    /// </summary>
    private int FindFreeNumber(GameSession session)
    {
        // Numbers held by other sessions are skipped, and so are copy folders whose game is
        // already running outside this launcher. The search starts at options.FirstCopyNumber and
        // ends at MaxSessions, then throws.
        HashSet<int> used = sessions.Where(s => s != session && s.Numero > 0).Select(s => s.Numero).ToHashSet();
        HashSet<string> running = new(StringComparer.OrdinalIgnoreCase);
        // Each call returns new Process objects, which is why every one is disposed in the finally
        // block.
        foreach (Process process in Process.GetProcessesByName(StringTable.Df()))
        {
            try
            {
                string? file = process.MainModule?.FileName;
                // Folders of running processes are compared to GetFolder results case-insensitively.
                // Processes that deny access to their module are skipped, and each one is disposed
                // either way.
                string? folder = file == null ? null : DesktopShell.GameCopyManager.FindCopyFolder(Path.GetDirectoryName(file));
                if (folder != null)
                {
                    running.Add(folder);
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        for (int number = options.FirstCopyNumber; number <= MaxSessions; number++)
        {
            if (!used.Contains(number))
            {
                string folder = copies.GetFolder(number);
                if (running.Contains(folder))
                {
                    Log.LogWarning($"{StringTable.DC()}{number}{StringTable.DG()}{folder}{StringTable.Dg()}");
                }
                else
                {
                    return number;
                }
            }
        }

        throw new ApiException(StringTable.DH(), 0, -1);
    }

    private void SetError(GameSession session, string message, string action)
    {
        // A session already removed is left untouched, so a late failure does not change a closed
        // tab.
        if (!Lista.Contains(session))
        {
            return;
        }

        session.Estado = EstadoSessao.Erro;
        session.Mensagem = message;
        // The action is stored alongside the message for the tab to show with the error.
        session.AcaoErro = action;
        session.Host?.ReleaseWindow();
        Log.LogWarning(StringTable.DC() + session.Titulo + StringTable.w() + message);
        tabHost.RefreshTabs();
    }

    /// <summary>
    /// Called on every timer tick. Sessions without a live process are skipped.
    /// </summary>
    private void CheckWindows()
    {
        // Iterates over a copy so the loop stays valid if the list changes while windows are
        // handled.
        foreach (GameSession session in Lista.ToList())
        {
            if (session.Processo == null || session.Processo.HasExited)
            {
                continue;
            }

            // A missing or destroyed window handle triggers a new search. A known, valid window is
            // only rechecked by the host.
            if (session.Janela == 0 || !NativeMethods.IsWindow(session.Janela))
            {
                FindGameWindow(session);
            }
            else
            {
                session.Host?.CheckWindow(false);
            }
        }
    }

    private void FindGameWindow(GameSession session)
    {
        int processId = session.Processo!.Id;
        // Top-level windows of one class are hidden through the host. The first window of the game
        // class becomes the embedded window, and the search stops there.
        foreach (nint window in NativeMethods.FindWindowsByProcess(processId))
        {
            string className = NativeMethods.GetWindowClassText(window);
            if (className == StringTable.Dh() && NativeMethods.GetParent(window) == IntPtr.Zero)
            {
                session.Host?.HideLooseWindow(window);
            }
            else if (className == StringTable.DI())
            {
                session.Janela = window;
                session.Rodou = true;
                Evidencia.RegistrarJogo(processId, window);
                session.Host.EmbedWindow(window);
                session.Estado = EstadoSessao.Jogando;
                session.Mensagem = null;
                // Reconnect times older than 10 minutes are dropped here, once the game is running
                // again.
                session.Reconexoes.RemoveAll(time => (DateTime.Now - time).TotalMinutes > 10);
                Log.LogInfo(StringTable.DC() + session.Numero + StringTable.X() + session.Titulo + StringTable.Di() + (DateTime.Now - session.Inicio).TotalSeconds.ToString(StringTable.bz()) + StringTable.DJ());
                tabHost.RefreshTabs();
                return;
            }
        }

        // Example: a launch whose window is still missing on the tick after 60 seconds is closed
        // and marked failed. SetError runs after RequestClose, so when the process exits,
        // OnProcessExit sees Erro and keeps the error shown.
        if (session.Estado == EstadoSessao.Carregando && (DateTime.Now - session.Inicio).TotalSeconds > 60)
        {
            Log.LogWarning(StringTable.DC() + session.Titulo + StringTable.Dj());
            RequestClose(session);
            SetError(session, StringTable.DK(), StringTable.cZ());
        }
    }

    /// <summary>
    /// Runs through syncContext after Process.Exited. The order of the checks below decides the
    /// outcome.
    /// </summary>
    private void OnProcessExit(GameSession session, Process process)
    {
        int exitCode;
        try
        {
            exitCode = process.ExitCode;
        }
        catch
        {
            // ExitCode can throw if it is unavailable. -1 then selects the first message in the
            // switch below.
            exitCode = -1;
        }

        try
        {
            Evidencia.RemoverJogo(process.Id);
        }
        catch
        {
        }

        // An exit of a process the session has already replaced only disposes that process and
        // changes nothing on the session.
        if (session.Processo != process)
        {
            process.Dispose();
            return;
        }

        // Cleanup happens before any decision, so the key file and window are released on every
        // path for the current process.
        DeleteKeyFile(session);
        session.Processo = null;
        session.Janela = 0;
        session.Host?.ReleaseWindow();
        process.Dispose();

        Log.LogInfo($"{StringTable.DC()}{session.Numero}{StringTable.X()}{session.Titulo}{StringTable.Dk()}{exitCode}");

        if (!Lista.Contains(session))
        {
            return;
        }

        // A session already failed, for example by the load timeout, stays failed and is not
        // relaunched.
        if (session.Estado == EstadoSessao.Erro)
        {
            tabHost.RefreshTabs();
            return;
        }

        // Reconnect requested through ReconnectSession: both flags are cleared and the session
        // relaunches with its number kept.
        if (session.Recarregando)
        {
            session.Recarregando = false;
            session.FechandoPeloLauncher = false;
            session.Estado = EstadoSessao.Reconectando;
            session.Mensagem = StringTable.DL();
            tabHost.RefreshTabs();
            StartSessionAsync(session, true);
            return;
        }

        // Exit code 3 not caused by the launcher triggers an automatic relaunch, limited by a
        // count. The sixth such exit within 3 minutes gives a count of 6, which is more than 5, so
        // the session fails instead.
        if (exitCode == 3 && !session.FechandoPeloLauncher)
        {
            session.Reconexoes.Add(DateTime.Now);

            if (session.Reconexoes.Count(time => (DateTime.Now - time).TotalMinutes < 3) > 5)
            {
                SetError(session, StringTable.Dl(), StringTable.cZ());
                return;
            }

            session.Estado = EstadoSessao.Reconectando;
            session.Mensagem = StringTable.DL();
            tabHost.RefreshTabs();
            StartSessionAsync(session, true);
            return;
        }

        // A clean exit, or a close the launcher asked for, removes the session and its tab.
        if (exitCode == 0 || session.FechandoPeloLauncher)
        {
            RemoveSession(session);
            return;
        }

        // Any other exit marks the session failed, with a message chosen by the exit code.
        SetError(session, exitCode switch
        {
            -1 => StringTable.DM(),
            1 => StringTable.Dm(),
            2 => StringTable.DN(),
            _ => StringTable.Dn() + exitCode + StringTable.DO()
        }, StringTable.cZ());
    }

    public void CloseSession(string sessionId)
    {
        GameSession? session = FindById(sessionId);
        if (session == null)
        {
            return;
        }

        Process? process = session.Processo;
        // Without a live process the session is removed at once. Otherwise removal waits for
        // OnProcessExit, driven by FechandoPeloLauncher.
        if (process == null || process.HasExited)
        {
            RemoveSession(session);
            return;
        }

        session.FechandoPeloLauncher = true;
        RequestClose(session);
    }

    private void RequestClose(GameSession session)
    {
        Process? process = session.Processo;
        if (process == null)
        {
            return;
        }

        // Set here as well, so every caller's close counts as launcher-initiated. OnProcessExit
        // still checks Erro and Recarregando before this flag.
        session.FechandoPeloLauncher = true;
        try
        {
            // WM_CLOSE goes to the embedded game window when it is still valid. Otherwise the
            // process's main window is asked to close.
            if (session.Janela != 0 && NativeMethods.IsWindow(session.Janela))
            {
                NativeMethods.PostMessage(session.Janela, NativeMethods.WmClose, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                process.CloseMainWindow();
            }
        }
        catch
        {
        }

        // A fire-and-forget task kills the process if it is still running 8 seconds later. Errors
        // there are swallowed, including those from a process already disposed by OnProcessExit.
        _ = Task.Run(async () =>
        {
            await Task.Delay(8000);
            try
            {
                if (!process.HasExited)
                {
                    Log.LogWarning(StringTable.DC() + session.Titulo + StringTable.gX());
                    process.Kill();
                }
            }
            catch
            {
            }
        });
    }

    public void CloseAll()
    {
        foreach (GameSession session in Lista.ToList())
        {
            if (session.Processo != null && !session.Processo.HasExited)
            {
                session.FechandoPeloLauncher = true;
                RequestClose(session);
            }
        }

        // All waits share one 10 second deadline. For example, if the first process takes 7 s, the
        // rest get at most about 3 s in total, and once the time is used up each wait is 0 ms and
        // any process still running is killed.
        DateTime deadline = DateTime.Now.AddSeconds(10);
        foreach (GameSession session in Lista.ToList())
        {
            Process? process = session.Processo;
            if (process == null)
            {
                continue;
            }

            try
            {
                int remaining = (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds);
                // This blocks the calling thread. Sessions stay in the list, and only their key
                // files are deleted.
                if (!process.WaitForExit(remaining))
                {
                    process.Kill();
                }
            }
            catch
            {
            }

            DeleteKeyFile(session);
        }
    }

    private void RemoveSession(GameSession session)
    {
        // The key file is deleted first, then the session leaves the list and its tab is closed.
        DeleteKeyFile(session);
        Lista.Remove(session);
        tabHost.CloseTab(session);
        tabHost.RefreshTabs();
    }

    public static void ForceForeground(GameSession? session)
    {
        if (session == null || session.Janela == 0 || !NativeMethods.IsWindow(session.Janela))
        {
            return;
        }

        uint currentThread = NativeMethods.GetCurrentThreadId();
        uint windowThread = NativeMethods.GetWindowThreadProcessId(session.Janela, out uint processId);
        // When the window belongs to another thread, this thread's input is attached to it so
        // SetFocus can act across threads. It is detached again right after.
        bool attached = windowThread != currentThread && NativeMethods.AttachThreadInput(currentThread, windowThread, true);
        NativeMethods.SetFocus(session.Janela);
        if (attached)
        {
            NativeMethods.AttachThreadInput(currentThread, windowThread, false);
        }
    }

    private static void DeleteKeyFile(GameSession session)
    {
        if (session.ArquivoChave == null)
        {
            return;
        }

        try
        {
            if (File.Exists(session.ArquivoChave))
            {
                File.Delete(session.ArquivoChave);
            }
        }
        catch
        {
        }

        // Cleared even when the delete failed, so a file is never deleted twice and a failed
        // delete is not retried.
        session.ArquivoChave = null;
    }

    private static void CleanKeyFolder()
    {
        try
        {
            if (!Directory.Exists(AppPaths.PastaChaves))
            {
                return;
            }

            // Deletes only files matching the StringTable.Do() pattern. Failures are ignored file
            // by file, and an error on the folder itself is ignored as a whole.
            foreach (string file in Directory.EnumerateFiles(AppPaths.PastaChaves, StringTable.Do()))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The timer's only work is CheckWindows.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e) => CheckWindows();
}
