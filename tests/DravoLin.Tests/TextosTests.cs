using App.Resources;
using Launcher;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DravoLin.Tests;

/// <summary>The string tokens as the first commit's own code reads them.</summary>
[Collection("lancador")]
public class TextosTests(Lancador l)
{
    [Fact]
    public void Opcoes_leem_endereco_chaves_sem_caixa_e_primeira_copia_fora_da_faixa()
    {
        var url = LaunchOptions.Parse(["bk1=http://127.0.0.1:1/"]);
        Assert.Equal("http://127.0.0.1:1/", url.Url);

        // Keys match with either prefix and any case.
        var um = LaunchOptions.Parse(["--BO3"]);
        var dois = LaunchOptions.Parse(["/bo1"]);
        Assert.True(um.StartMinimized && !um.TokenInArguments);
        Assert.True(dois.TokenInArguments && !dois.StartMinimized);

        // Copy numbers outside the accepted range fall back to 1, so 0 and 12 both read as 1,
        // while 4 is kept.
        Assert.Equal(1, LaunchOptions.Parse(["bp1=0"]).FirstCopyNumber);
        Assert.Equal(1, LaunchOptions.Parse(["bp1=12"]).FirstCopyNumber);
        Assert.Equal(4, LaunchOptions.Parse(["bp1=4"]).FirstCopyNumber);
    }

    [Fact]
    public void Sessao_tem_id_de_10_hexadecimais()
        => Assert.Matches("^[0-9a-f]{10}$", new GameSession().SessionId);

    [Fact]
    public void Pagina_servida_so_para_tipos_permitidos_e_sem_subir_pasta()
    {
        // Controls are made on the window thread: Mono's Windows Forms context posts to the first one's thread.
        var web = l.NaUi(() => { var w = new WebView2(); w.EnsureCoreWebView2Async(null).Wait(); return w; });
        var core = web.CoreWebView2!;
        var ambiente = CoreWebView2Environment.CreateAsync(null, null, null).Result;
        EmbeddedAssetLoader.RegisterResourceHandler(core, ambiente);
        CoreWebView2WebResourceResponse? resposta = null;
        core.WebResourceRequested += (_, e) => resposta = e.Response;

        // Clears the previous response first, so a navigation that raises no request reads "-"
        // instead of the last status.
        string Status(string caminho) { resposta = null; core.Navigate(StringTable.Ey() + caminho); return resposta?.StatusCode.ToString() ?? "-"; }

        Assert.Equal("200", Status("gq3.html"));
        Assert.Contains("text/html", resposta!.Headers);
        Assert.Equal("404", Status("dravolin.exe"));
        // An encoded "../" must not reach a file above the folder, even one served elsewhere.
        Assert.Equal("404", Status("bw0/..%2Fgq3.html"));
        Assert.Equal("404", Status("nada.html"));
    }
}
