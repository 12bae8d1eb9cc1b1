/*
 * Serves UI files to a WebView2 control from a zip packed into the assembly, falling back to a UI
 * folder on disk. The zip is read once into a case-insensitive map of paths to bytes when the
 * class is first used. RegisterResourceHandler installs a request filter and handler, and each
 * request goes through CreateResponse. CreateResponse normalizes the path and rejects it unless
 * GetMimeType knows the extension, then looks in the map before the disk. Every failure ends as a
 * 404 response or a logged error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using App.Resources;
using Microsoft.Web.WebView2.Core;

namespace Launcher
{
    // Serve a pasta UI embutida no executável como host virtual do WebView2.
    // Arquivos que não estão no pacote embutido são lidos da pasta UI em disco.
    internal static class EmbeddedAssetLoader
    {
        /// <summary>
        /// This is zero when the resource was absent, unreadable or held no files, and that zero
        /// also opens the disk fallback for the gated MIME types in CreateResponse.
        /// </summary>
        public static int Embutidos { get => embeddedFiles.Count; }

        // Lê o zip embutido para um dicionário em memória (caminho relativo → bytes).
        private static Dictionary<string, byte[]> LoadEmbeddedFiles()
        {
            // The case-insensitive comparer lets request paths match entries regardless of letter
            // case.
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Stream stream = typeof(EmbeddedAssetLoader).Assembly.GetManifestResourceStream(StringTable.bH()))
                {
                    // A missing resource is not treated as an error, and the empty map sends every
                    // request to the disk.
                    if (stream == null) { return result; }
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            // Entries ending in a slash are folder markers and carry no content.
                            if (entry.FullName.EndsWith('/')) { continue; } // diretório
                            using (Stream es = entry.Open())
                            using (MemoryStream ms = new MemoryStream())
                            {
                                es.CopyTo(ms);
                                // Backslashes become forward slashes so keys match request paths,
                                // and if two entries collapse to the same key, the later one wins.
                                result[entry.FullName.Replace('\\', '/')] = ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogError(StringTable.bh(), exception);
                // Clearing keeps the map all-or-nothing, so a half-read zip is never mixed with
                // disk files.
                result.Clear(); // em falha parcial, cai para o disco
            }
            return result;
        }

        public static void RegisterResourceHandler(CoreWebView2 webView, CoreWebView2Environment environment)
        {
            // Only requests matching this pattern, in any resource context, reach the handler
            // below.
            webView.AddWebResourceRequestedFilter(StringTable.bI(), CoreWebView2WebResourceContext.All);
            webView.WebResourceRequested += (sender, e) =>
            {
                try
                {
                    // If building the response throws, Response stays unset and the error is
                    // logged with the request URI.
                    e.Response = CreateResponse(environment, e.Request.Uri);
                }
                catch (Exception exception) { Log.LogError(StringTable.EY() + e.Request.Uri, exception); }
            };
        }

        private static CoreWebView2WebResourceResponse CreateResponse(CoreWebView2Environment environment, string uriText)
        {
            Uri uri = new Uri(uriText);
            // Percent-escapes are decoded before the checks below, so encoded characters are
            // checked too, and dropping the leading slash gives a key relative to the UI root.
            string requestPath = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            if (requestPath.Length == 0) { requestPath = StringTable.bi(); }
            string mimeType = GetMimeType(requestPath);
            // Requests with an unknown extension, or with a path holding the bJ text, a backslash
            // or a colon, get a 404 before any lookup.
            if (mimeType == null || requestPath.Contains(StringTable.bJ()) || requestPath.Contains('\\') || requestPath.Contains(':'))
            {
                return environment.CreateWebResourceResponse(null, 404, StringTable.bj(), StringTable.y());
            }
            byte[] content = null;
            if (!embeddedFiles.TryGetValue(requestPath, out content))
            {
                // Fora do pacote embutido: lê a pasta UI do disco.
                string rootPath = Path.GetFullPath(AppPaths.PastaUi) + Path.DirectorySeparatorChar;
                // GetFullPath resolves relative segments so the prefix test below sees the real
                // location.
                string filePath = Path.GetFullPath(Path.Combine(rootPath, requestPath.Replace('/', Path.DirectorySeparatorChar)));
                // For MIME types starting with bK or containing bk, a disk copy is served only
                // when the embedded map is empty.
                bool javascriptOnly = mimeType.StartsWith(StringTable.bK(), StringComparison.Ordinal) || mimeType.Contains(StringTable.bk());
                // The root ends with a separator, so a sibling folder whose name merely begins
                // with the UI folder name fails this test.
                if (filePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
                {
                    if (!javascriptOnly || embeddedFiles.Count <= 0) { content = File.ReadAllBytes(filePath); }
                }
            }
            if (content == null)
            {
                return environment.CreateWebResourceResponse(null, 404, StringTable.bj(), StringTable.y());
            }
            // The read-only stream wraps the cached array, and the header text is the MIME type
            // placed between bl and bM.
            return environment.CreateWebResourceResponse(new MemoryStream(content, writable: false), 200, StringTable.bL(), StringTable.bl() + mimeType + StringTable.bM());
        }

        private static string GetMimeType(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // The switch checks length first, then the character after the dot, so a length-4
            // extension with 'c' is compared only with bo. Extensions of other lengths, or none,
            // fall through to null.
            if (extension is not null) switch (extension.Length)
            {
                case 5:
                    switch (extension[1])
                    {
                        case 'h': if (extension == StringTable.bm()) { return StringTable.br(); }
                            break;
                        case 'w': if (extension == StringTable.bN()) { return StringTable.bt(); }
                            break;
                        case 'j': if (extension == StringTable.bn()) { return StringTable.bU(); }
                            break;
                    }
                    break;
                case 4:
                    switch (extension[1])
                    {
                        case 'c': if (extension == StringTable.bo()) { return StringTable.bs(); }
                            break;
                        case 'p': if (extension == StringTable.bP()) { return StringTable.bT(); }
                            break;
                        case 'j': if (extension == StringTable.bp()) { return StringTable.bU(); }
                            break;
                        case 's': if (extension == StringTable.bQ()) { return StringTable.bu(); }
                            break;
                        case 'i': if (extension == StringTable.bq()) { return StringTable.bv(); }
                            break;
                    }
                    break;
                case 3:
                    if (extension == StringTable.bO()) { return StringTable.bS(); }
                    break;
                case 6:
                    if (extension == StringTable.bR()) { return StringTable.bV(); }
                    break;
                default:
                    break;
            }
            return null;
        }

        // Mapa do zip embutido (caminho relativo → bytes), carregado uma vez no startup.
        private static readonly Dictionary<string, byte[]> embeddedFiles = EmbeddedAssetLoader.LoadEmbeddedFiles();
    }
}
