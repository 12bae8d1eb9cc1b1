/*
 * Wraps a Velopack UpdateManager that checks a feed for a newer release, downloads it with
 * progress reporting and applies it by exiting the process. TryPrepareUpdateAsync must run first
 * because it stores the found release in pendingUpdate, and the download and apply steps do
 * nothing until that field is set. An empty or unusable feed leaves manager null, so the service
 * reports not installed and never checks.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Velopack;
using Velopack.Sources;

namespace Launcher
{
    internal sealed class UpdateService
    {
        readonly UpdateManager manager;
        UpdateInfo pendingUpdate;
        public UpdateService(string feed)
        {
            if (string.IsNullOrEmpty(feed)) return;
            try
            {
                // A feed starting with the StringTable.aY() prefix is parsed as a URI and used as
                // a local directory. Any other feed is treated as a web base, with trailing
                // slashes trimmed before the StringTable.af() suffix is appended.
                var source = !feed.StartsWith(StringTable.aY(), StringComparison.OrdinalIgnoreCase)
                    ? (IUpdateSource)new SimpleWebSource(feed.TrimEnd('/') + StringTable.af())
                    : new SimpleFileSource(new DirectoryInfo(new Uri(feed).LocalPath));
                manager = new UpdateManager(source);
            }
            catch (Exception ex)
            {
                Log.LogWarning(StringTable.ay() + ex.Message);
            }
        }
        public bool Instalado
        {
            get { try { return manager?.IsInstalled ?? false; } catch { return false; } }
        }
        public string VersaoPacote
        {
            get { try { return FormatVersion(manager?.CurrentVersion?.ToString()); } catch { return null; } }
        }
        public string VersaoNova
        {
            get { return FormatVersion(pendingUpdate?.TargetFullRelease?.Version?.ToString()); }
        }
        public static string FormatVersion(string version)
        {
            if (version == null) return null;
            var parts = version.Split('.');
            // Only three-part versions whose third part has eight characters are reshaped. For
            // example, 1.2.00120034 becomes 1, 2, 0012 and 34 joined by StringTable.aZ(), and
            // int.Parse drops the leading zeros.
            if (parts.Length != 3 || parts[2].Length != 8) return version;
            return parts[0] + StringTable.aZ() + parts[1] + StringTable.aZ() + parts[2].Substring(0, 4) + StringTable.aZ() + int.Parse(parts[2].Substring(4, parts[2].Length - 4));
        }
        public async Task<bool> TryPrepareUpdateAsync()
        {
            if (!Instalado) return false;
            pendingUpdate = await manager.CheckForUpdatesAsync();
            Log.LogInfo(StringTable.Eq() + VersaoPacote + StringTable.ER() + (pendingUpdate == null ? StringTable.Er() : VersaoNova));
            return pendingUpdate != null;
        }
        public async Task DownloadUpdateAsync(Action<int> progress, CancellationToken cancellationToken)
        {
            if (pendingUpdate == null) return;
            await manager.DownloadUpdatesAsync(pendingUpdate, progress, cancellationToken);
            Log.LogInfo(StringTable.ay() + VersaoNova + StringTable.EQ());
        }
        public void ApplyUpdate()
        {
            if (pendingUpdate == null) return;
            Log.LogInfo(StringTable.az() + VersaoNova + StringTable.BA());
            manager.WaitExitThenApplyUpdates(pendingUpdate.TargetFullRelease, true, true, null);
            // Exit right after scheduling, so the updater, which waits for this process to end,
            // can apply the release.
            Environment.Exit(0);
        }
    }
}
