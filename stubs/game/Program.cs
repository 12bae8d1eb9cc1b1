// A plain stand-in for the game client (dd1.exe): an X11 window of class di3 with _NET_WM_PID set
// that shows its arguments and ends with 0 when asked to close (WM_DELETE_WINDOW). Started again
// from the same folder while one runs (dd1.pid names a live process), it is a helper run: it
// appends its arguments as one line to dd1-opcoes.txt, prints them and ends with 0; the window
// shows the last lines of that file.
// Knobs for tests and runs: DD1_SEM_JANELA=1 never shows a window (runs until killed);
// DD1_SAIDA=<n> ends with code n about 1 s after the window shows.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Stubs;

var pasta = AppDomain.CurrentDomain.BaseDirectory;
var arquivoPid = Path.Combine(pasta, "dd1.pid");
var opcoes = Path.Combine(pasta, "dd1-opcoes.txt");

if (File.Exists(arquivoPid) && int.TryParse(File.ReadAllText(arquivoPid).Trim(), out var outro)
    && File.Exists("/proc/" + outro + "/cmdline")
    // A copy of the folder carries the pid file too: only a game started from this folder counts.
    && File.ReadAllText("/proc/" + outro + "/cmdline").Contains(Path.Combine(pasta, "dd1.exe")))
{
    var linha = string.Join(" ", args);
    File.AppendAllText(opcoes, linha + "\n");
    Console.WriteLine(linha);
    return 0;
}

var pid = Process.GetCurrentProcess().Id;
File.WriteAllText(arquivoPid, pid.ToString());
try
{
    if (Environment.GetEnvironmentVariable("DD1_SEM_JANELA") == "1") Thread.Sleep(Timeout.Infinite);
    var saida = int.TryParse(Environment.GetEnvironmentVariable("DD1_SAIDA"), out var n) ? n : (int?)null;
    return JanelaX.Mostrar(args, opcoes, pid, saida);
}
finally { File.Delete(arquivoPid); }

namespace Stubs
{
    static class JanelaX
    {
        const string Lib = "libX11.so.6";
        const int Expose = 12, ClientMessage = 33, ExposureMask = 1 << 15, XaCardinal = 6, Linhas = 26;

        struct ClassHint { public string Name, Class; }

        [DllImport(Lib)] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(Lib)] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport(Lib)] static extern UIntPtr XBlackPixel(IntPtr d, int screen);
        [DllImport(Lib)] static extern UIntPtr XWhitePixel(IntPtr d, int screen);
        [DllImport(Lib)] static extern IntPtr XDefaultGC(IntPtr d, int screen);
        [DllImport(Lib)] static extern IntPtr XCreateSimpleWindow(IntPtr d, IntPtr parent, int x, int y, uint w, uint h, uint border, UIntPtr borderPixel, UIntPtr background);
        [DllImport(Lib)] static extern int XSetClassHint(IntPtr d, IntPtr w, ref ClassHint hint);
        [DllImport(Lib)] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport(Lib)] static extern int XChangeProperty(IntPtr d, IntPtr w, IntPtr property, IntPtr type, int format, int mode, ref IntPtr data, int n);
        [DllImport(Lib)] static extern int XSetWMProtocols(IntPtr d, IntPtr w, ref IntPtr protocols, int n);
        [DllImport(Lib)] static extern int XSelectInput(IntPtr d, IntPtr w, IntPtr mask);
        [DllImport(Lib)] static extern int XMapWindow(IntPtr d, IntPtr w);
        [DllImport(Lib)] static extern int XPending(IntPtr d);
        [DllImport(Lib)] static extern int XNextEvent(IntPtr d, long[] ev);
        [DllImport(Lib)] static extern int XClearWindow(IntPtr d, IntPtr w);
        [DllImport(Lib)] static extern int XDrawString(IntPtr d, IntPtr w, IntPtr gc, int x, int y, byte[] s, int n);
        [DllImport(Lib)] static extern int XFlush(IntPtr d);

        /// <summary>Shows the window until it is asked to close (0) or, with <paramref name="saida"/>, about 1 s.</summary>
        public static int Mostrar(string[] args, string opcoes, int pid, int? saida)
        {
            var d = XOpenDisplay(IntPtr.Zero);
            var w = XCreateSimpleWindow(d, XDefaultRootWindow(d), 0, 0, 640, 384, 0, XBlackPixel(d, 0), XWhitePixel(d, 0));
            var classe = new ClassHint { Name = "di3", Class = "di3" };
            XSetClassHint(d, w, ref classe);
            var valor = (IntPtr)pid;
            XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", false), (IntPtr)XaCardinal, 32, 0, ref valor, 1);
            var fechar = XInternAtom(d, "WM_DELETE_WINDOW", false);
            XSetWMProtocols(d, w, ref fechar, 1);
            XSelectInput(d, w, (IntPtr)ExposureMask);
            XMapWindow(d, w);
            XFlush(d);

            var ev = new long[24];
            var inicio = DateTime.UtcNow;
            var proximaOlhada = inicio;
            long tamanho = -1;
            while (true)
            {
                var desenhar = false;
                while (XPending(d) > 0)
                {
                    XNextEvent(d, ev);
                    if ((int)ev[0] == Expose) desenhar = true;
                    if ((int)ev[0] == ClientMessage && ev[7] == fechar.ToInt64()) return 0;
                }
                if (saida is int codigo && DateTime.UtcNow - inicio > TimeSpan.FromSeconds(1)) return codigo;
                if (DateTime.UtcNow >= proximaOlhada)
                {
                    proximaOlhada = DateTime.UtcNow.AddMilliseconds(500);
                    var agora = File.Exists(opcoes) ? new FileInfo(opcoes).Length : 0;
                    desenhar |= agora != tamanho;
                    tamanho = agora;
                }
                if (desenhar) Desenhar(d, w, args, opcoes);
                Thread.Sleep(50);
            }
        }

        // The arguments one a line, then the last lines of the helper runs' options.
        static void Desenhar(IntPtr d, IntPtr w, string[] args, string opcoes)
        {
            var ajudas = File.Exists(opcoes) ? File.ReadAllLines(opcoes) : [];
            var linhas = args.Concat(ajudas.Skip(Math.Max(0, ajudas.Length - Math.Max(5, Linhas - args.Length)))).ToList();
            XClearWindow(d, w);
            for (var i = 0; i < linhas.Count; i++)
            {
                var texto = Encoding.UTF8.GetBytes(linhas[i]);
                XDrawString(d, w, XDefaultGC(d, 0), 8, 16 + i * 14, texto, texto.Length);
            }
            XFlush(d);
        }
    }
}
