/*
 * Brings the install folder up to a version published on a server by downloading and applying
 * numbered zip patches, one version at a time. CheckAndUpdateAsync compares the integer in
 * Data/launcher_version.txt with the server's version.txt. For each missing version it downloads
 * the zip to a temp file, checks it against the matching .sha256 text, extracts it over the
 * executable's folder and records that version. Progress flows through UpdateProgress values,
 * where TotalPercent reflects completed patches and StagePercent tracks the current download or
 * extraction. Leftover patch zips are removed at the start and after each patch, and download,
 * checksum or extraction errors propagate to the caller.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace LauncherSolneRo;

/// <summary>
/// Immutable snapshot passed to the progress reporter; Failed carries its message in StageText with
/// both percentages at 100.
/// </summary>
public readonly record struct UpdateProgress(
    double TotalPercent,
    double StagePercent,
    string StageText,
    string PatchLabel)
{
    public static UpdateProgress Ready => new(0d, 0d, string.Empty, string.Empty);
    public static UpdateProgress Completed => new(100d, 100d, "Ready", string.Empty);
    public static UpdateProgress Failed(string message) => new(100d, 100d, message, string.Empty);
}

public static class Updater
{
    /// <summary>
    /// Reports Ready first and Completed on every normal return; an exception thrown during a patch
    /// propagates after that patch's cleanup, leaving the version file at the last finished patch.
    /// </summary>
    public static async Task CheckAndUpdateAsync(LauncherConfig config, IProgress<UpdateProgress>? progress)
    {
        progress?.Report(UpdateProgress.Ready);

        if (string.IsNullOrWhiteSpace(config.LauncherBaseUrl))
        {
            progress?.Report(UpdateProgress.Completed);
            return;
        }

        // Patches are applied relative to the running executable's folder, with
        // AppContext.BaseDirectory used when that path cannot be resolved.
        var processPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        var baseDir = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
        var dataDir = Path.Combine(baseDir, "Data");
        Directory.CreateDirectory(dataDir);
        CleanupLegacyPatchZips(baseDir, dataDir);

        var localVerPath = Path.Combine(dataDir, "launcher_version.txt");
        var current = 0;

        if (File.Exists(localVerPath))
        {
            var txt = await File.ReadAllTextAsync(localVerPath);
            // A missing or non-numeric local version file leaves current at 0, so every patch from
            // 1 upward is fetched.
            int.TryParse(txt.Trim(), out current);
        }

        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(25)
        };

        var versionUrl = CombineUrl(config.LauncherBaseUrl, "version.txt");
        var remoteVerTxt = await http.GetStringAsync(versionUrl);
        // An unparsable remote version falls back to current, which makes the check below treat
        // the install as up to date.
        var remote = int.TryParse(remoteVerTxt.Trim(), out var parsedRemote) ? parsedRemote : current;

        if (remote <= current)
        {
            progress?.Report(UpdateProgress.Completed);
            return;
        }

        // Example: current 3 and remote 5 give totalPatches 2; v=4 is labelled "1/2" and starts at
        // 0% total, v=5 is "2/2" and starts at 50%, and finishing v=5 reports 100%.
        var totalPatches = remote - current;

        for (var v = current + 1; v <= remote; v++)
        {
            var patchIndex = v - current;
            var patchLabel = $"{patchIndex}/{totalPatches}";

            // Classic MU Updates strictly use {version}.zip
            var zipUrl = CombineUrl(config.LauncherBaseUrl, $"Updates/{v}.zip");
            var shaUrl = CombineUrl(config.LauncherBaseUrl, $"Updates/{v}.sha256");
            // The GUID keeps each temp file name distinct, and the mu_patch_ prefix is the pattern
            // CleanupLegacyPatchZips matches.
            var tmpZip = Path.Combine(Path.GetTempPath(), $"mu_patch_{v}_{Guid.NewGuid():N}.zip");

            try
            {
                progress?.Report(new UpdateProgress(
                    TotalPercentFor(patchIndex - 1, totalPatches),
                    0,
                    $"Downloading update {v}...",
                    patchLabel));

                await DownloadToFileWithProgressAsync(
                    http,
                    zipUrl,
                    tmpZip,
                    p => progress?.Report(new UpdateProgress(
                        TotalPercentFor(patchIndex - 1, totalPatches),
                        p,
                        $"Downloading update {v}...",
                        patchLabel)));

                // Both hashes are trimmed and compared case-insensitively, so a trailing newline
                // or upper-case hex still matches; a mismatch throws before anything is extracted.
                var remoteHash = (await http.GetStringAsync(shaUrl)).Trim();
                var localHash = HashUtil.ComputeSha256Hex(tmpZip).Trim();

                if (!string.Equals(remoteHash, localHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Checksum inválido para el parche {v}.");

                progress?.Report(new UpdateProgress(
                    TotalPercentFor(patchIndex - 1, totalPatches),
                    0,
                    $"Installing update {v}...",
                    patchLabel));

                await ExtractZipWithProgressAsync(
                    tmpZip,
                    baseDir,
                    p => progress?.Report(new UpdateProgress(
                        TotalPercentFor(patchIndex - 1, totalPatches),
                        p,
                        $"Installing update {v}...",
                        patchLabel)));

                // Recorded straight after extraction, so a later failure resumes from the next
                // version instead of reapplying this one.
                await File.WriteAllTextAsync(localVerPath, v.ToString());
                progress?.Report(new UpdateProgress(
                    TotalPercentFor(patchIndex, totalPatches),
                    100,
                    $"Update {v} installed",
                    patchLabel));
            }
            finally
            {
                // Runs whether the patch succeeded or threw, so the temp zip is removed even after
                // a checksum or download failure.
                TryDeleteWithRetries(tmpZip);
                DeleteVersionZipResidue(baseDir, dataDir, v);
                CleanupLegacyPatchZips(baseDir, dataDir);
            }
        }

        progress?.Report(UpdateProgress.Completed);
    }

    /// <summary>
    /// Example: 1 of 4 patches done gives 25, while a non-positive total counts as finished.
    /// </summary>
    private static double TotalPercentFor(int completedPatches, int totalPatches)
    {
        if (totalPatches <= 0)
            return 100d;

        return Math.Clamp(completedPatches * 100d / totalPatches, 0d, 100d);
    }

    /// <summary>
    /// Adds a slash only when missing, so "base" and "base/" both give "base/version.txt".
    /// </summary>
    private static string CombineUrl(string baseUrl, string path)
    {
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        return baseUrl + path;
    }

    private static async Task DownloadToFileWithProgressAsync(
        HttpClient http,
        string url,
        string destinationFile,
        Action<double> reportStagePercent)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in
        // chunks; a non-success status throws here.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength ?? -1L;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Open(destinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);

        var buf = new byte[1024 * 64]; // 64KB
        long readTotal = 0;

        while (true)
        {
            var read = await src.ReadAsync(buf, 0, buf.Length);
            if (read <= 0) break;

            await dst.WriteAsync(buf, 0, read);
            readTotal += read;

            // Without a Content-Length no intermediate percentages are sent; with one, 65,536 of
            // 1,000,000 bytes reports about 6.55.
            if (total > 0)
                reportStagePercent(Math.Clamp((readTotal * 100d) / total, 0d, 100d));
        }

        // Sent unconditionally so the stage ends at 100 even when the length was unknown.
        reportStagePercent(100);
    }

    private static async Task ExtractZipWithProgressAsync(
        string zipPath,
        string destinationDir,
        Action<double> reportStagePercent)
    {
        // Extraction is synchronous, so it runs on the thread pool and awaiting it does not block
        // the calling thread.
        await Task.Run(() =>
        {
            using var archive = ZipFile.OpenRead(zipPath);

            var rootDir = Path.GetFullPath(destinationDir);
            // The trailing separator makes the prefix check below reject sibling folders whose
            // names merely begin with the root folder's name.
            if (!rootDir.EndsWith(Path.DirectorySeparatorChar))
                rootDir += Path.DirectorySeparatorChar;

            var fileEntries = archive.Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.FullName))
                .ToList();

            // Folder entries are counted in total but skipped below, so percentages can stay short
            // of 100 until the final report.
            var total = fileEntries.Count;
            var done = 0;

            foreach (var entry in fileEntries)
            {
                // Skip pure folder entries (they end with "/")
                if (entry.FullName.EndsWith("/")) 
                    continue;

                var full = Path.GetFullPath(Path.Combine(rootDir, entry.FullName));
                // Rejects any entry whose resolved path leaves the install folder, such as one
                // containing "..", and this aborts the whole patch.
                if (!full.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Invalid entry path in update package: {entry.FullName}");

                Directory.CreateDirectory(Path.GetDirectoryName(full) ?? destinationDir);

                // Existing files at the target path are overwritten.
                entry.ExtractToFile(full, overwrite: true);

                done++;
                if (total > 0) reportStagePercent(Math.Clamp((done * 100d) / total, 0d, 100d));
            }

            reportStagePercent(100);
        });
    }

    /// <summary>
    /// Clears attributes such as read-only, then retries up to 30 times with 400 ms pauses, about
    /// 12 seconds in all, while the file stays locked; one last attempt follows and its error is
    /// ignored.
    /// </summary>
    private static void TryDeleteWithRetries(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        for (var i = 0; i < 30; i++)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return;
            }
            catch
            {
                try { System.Threading.Thread.Sleep(400); } catch { }
            }
        }

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes temp-style patch zips from the install and Data folders, searching only the top
    /// level of each.
    /// </summary>
    private static void CleanupLegacyPatchZips(string baseDir, string dataDir)
    {
        TryDeleteMatching(baseDir, "mu_patch_*.zip");
        TryDeleteMatching(dataDir, "mu_patch_*.zip");
    }

    /// <summary>
    /// Deletes this version's zip if it exists under its plain name in the install folder, in Data,
    /// or in an Updates subfolder; missing files are skipped.
    /// </summary>
    private static void DeleteVersionZipResidue(string baseDir, string dataDir, int version)
    {
        TryDeleteWithRetries(Path.Combine(baseDir, $"{version}.zip"));
        TryDeleteWithRetries(Path.Combine(dataDir, $"{version}.zip"));
        TryDeleteWithRetries(Path.Combine(baseDir, "Updates", $"{version}.zip"));
    }

    /// <summary>
    /// Errors from listing the folder are swallowed, and each matching file gets the retrying
    /// delete.
    /// </summary>
    private static void TryDeleteMatching(string folder, string pattern)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            foreach (var path in Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly))
                TryDeleteWithRetries(path);
        }
        catch
        {
            // Best effort.
        }
    }
}
