/*
 * Starts the launcher: runs Velopack's startup hooks, lets only one instance per session continue,
 * and logs unhandled exceptions. It then runs a WinForms loop that shows an update splash first
 * and later hands over to the desktop main window. A later instance only signals a named event. A
 * background thread in the first instance waits on that event and brings the current window
 * forward.
 */
namespace Launcher;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;

/// <summary>Ponto de entrada. VelopackApp precisa rodar antes de tudo (hooks de install/uninstall).</summary>
internal static class Program
{
    private const string MutexName = @"Local\DravoLin.LauncherNovo";
    private const string ShowEventName = @"Local\DravoLin.LauncherNovo.Mostrar";

    [STAThread]
    private static void Main(string[] argv)
    {
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)   // NUNCA atualiza sozinho
            .OnFirstRun(v => Log.LogInfo("first-run " + v))
            .OnRestarted(v => Log.LogInfo("post-hook restart " + v))
            .Run();

        // The mutex is requested with initial ownership. criouPrimeira is false when another
        // process in the session already created it. The using keeps the mutex until Main returns.
        using var mutex = new Mutex(true, MutexName, out var criouPrimeira);
        if (!criouPrimeira)
        {
            // segunda instância: avisa a existente que traga a janela pra frente e sai
            try
            {
                // OpenExisting throws if the first instance has not created the event yet. That
                // exception is swallowed, so this instance exits without signalling.
                using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                ev.Set();
            }
            catch { }
            return;
        }
        // segunda instância pode sinalizar este evento pra trazer a janela pra frente
        var sinalMostrar = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        try
        {
            // UI-thread exceptions go to ThreadException and are only logged. SetObserved stops
            // unobserved task faults from escalating.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Log.LogError("ui", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.LogError("proc", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) => { Log.LogError("task", e.Exception); e.SetObserved(); };

            Bootstrapper.Initialize();
            var opt = LaunchOptions.Parse(argv);
            Log.LogInfo($"DravoLin {AppPaths.VersaoTexto} iniciado: url={opt.Url}, padrao={opt.FallbackUrl ?? "-"}, pasta={opt.Folder ?? "-"}, os={Environment.OSVersion}");

            var runner = new MainFormContext(opt);
            // With AutoReset, each Set wakes one wait. Any exception from RefocusWindow ends the
            // loop, and after that signals go unanswered.
            new Thread(() => { while (true) { sinalMostrar.WaitOne(); try { runner.RefocusWindow(); } catch { break; } } })
                { IsBackground = true, Name = "BEM-Mostrar" }.Start();

            Application.Run(runner);
        }
        finally { sinalMostrar.Dispose(); }
    }

    /// <summary>ApplicationContext que mantém o app vivo enquanto a janela principal estiver aberta.</summary>
    private sealed class MainFormContext : ApplicationContext
    {
        private readonly UpdateSplashForm splash;
        private DesktopShell.MainForm? principal;

        public MainFormContext(LaunchOptions opt)
        {
            splash = new UpdateSplashForm(opt);
            splash.Concluida += Inicializacao;
            // Closing the splash before Concluida supplies a main window ends the message loop
            // here.
            splash.FormClosed += (_, _) => { if (principal == null) ExitThread(); };
            MainForm = splash;
            splash.Show();
        }

        public void RefocusWindow()
        {
            // This runs on the signal thread, so both branches marshal to the UI thread with
            // BeginInvoke. The main window takes priority over the splash once it exists.
            if (principal != null && !principal.IsDisposed)
            {
                principal.BeginInvoke(new Action(principal.ShowAndActivate));
                return;
            }

            if (!splash.IsDisposed)
                splash.BeginInvoke(new Action(splash.RestoreAndActivate));
        }

        /// <summary>
        /// After the hand-over, the splash closing must not end the loop while the main window is
        /// alive.
        /// </summary>
        protected override void OnMainFormClosed(object? sender, EventArgs e)
        {
            if (sender == splash && principal != null && !principal.IsDisposed)
                return;

            base.OnMainFormClosed(sender, e);
        }

        /// <summary>
        /// Swapping MainForm makes the context watch the new window, so closing that window is what
        /// ends Application.Run.
        /// </summary>
        private void Inicializacao(DesktopShell.MainForm janela)
        {
            principal = janela;
            MainForm = janela;
        }
    }
}
