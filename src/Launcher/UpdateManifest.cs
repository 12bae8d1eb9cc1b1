/*
 * Defines the JSON shape of an update manifest, with System.Text.Json mapping each property to a
 * fixed lowercase key, plus an immutable value describing a download's progress.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;
using Velopack.Sources;

namespace Launcher
{
    internal sealed class UpdateManifest
    {
        [JsonPropertyName("versao")]
        public string Versao { get; set; }
        
        [JsonPropertyName("arquivo")]
        public string Arquivo { get; set; }
        
        /// <summary>
        /// Stays zero when the key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("tamanho")]
        public long Tamanho { get; set; }  = 0;
        
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; }
        
        /// <summary>
        /// Starts as an empty dictionary, so a manifest without this key still has a non-null map
        /// unless the JSON explicitly sets it to null.
        /// </summary>
        [JsonPropertyName("arquivos")]
        public Dictionary <string,string> Arquivos { get; set; } = new();
    }
    /// <summary>
    /// No range or relation between Fracao, Baixados and Total is enforced here.
    /// </summary>
    internal readonly record struct DownloadProgress(string Texto, 
        double Fracao,
        long Baixados,
        long Total,
        double BytesPorSegundo);
}
