/*
 * Runs Updater.CheckAndUpdateAsync against a local HttpListener that serves a temporary site
 * folder holding version.txt, Updates/<n>.zip and Updates/<n>.sha256. Dispose stops the listener
 * and removes the site, the installed patch folder, the version file and an emptied Data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LauncherSolneRo.Tests;

// Updater instala en la carpeta del proceso en curso, como en el launcher; un HttpListener hace de servidor web.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Installed patch files and Data/launcher_version.txt are checked under the running
    /// executable's folder.
    /// </summary>
    private static readonly string BaseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
    private static readonly string DataDir = Path.Combine(BaseDir, "Data");
    private static readonly string VersionFile = Path.Combine(DataDir, "launcher_version.txt");

    private readonly string _site = Directory.CreateTempSubdirectory("launcher_site").FullName;
    /// <summary>
    /// A GUID-based folder name keeps each test's extracted files apart from other files.
    /// </summary>
    private readonly string _patchDir = "patch_" + Guid.NewGuid().ToString("N");
    private readonly HttpListener _listener = new();
    private readonly LauncherConfig _config;

    public UpdaterTests()
    {
        // Port 0 lets the OS pick a free port, which is read back and released so the HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Runs unawaited for the object's lifetime and ends when Dispose closes the listener.
        _ = ServeAsync();
        _config = new LauncherConfig { LauncherBaseUrl = $"http://127.0.0.1:{port}" };
    }

    [Fact]
    public async Task InstallsEveryNewerPatchAndRecordsTheVersion()
    {
        Publish(1, goodHash: true);
        Publish(2, goodHash: true);
        // With no version file present, the test expects patches 1 and 2 to be installed and the
        // recorded version to become 2.
        File.WriteAllText(Path.Combine(_site, "version.txt"), "2\n");
        var progress = new Recorder();

        await Updater.CheckAndUpdateAsync(_config, progress);

        Assert.Equal("parche 1", File.ReadAllText(Path.Combine(BaseDir, _patchDir, "1.txt")));
        Assert.Equal("parche 2", File.ReadAllText(Path.Combine(BaseDir, _patchDir, "2.txt")));
        Assert.Equal("2", File.ReadAllText(VersionFile));
        Assert.Equal(UpdateProgress.Completed, progress.Reports[^1]);
    }

    [Fact]
    public async Task ABadChecksumStopsTheUpdateAndKeepsTheVersion()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(VersionFile, "1");
        // A wrong checksum for patch 2 should make the update throw without extracting it and
        // leave the recorded version at 1.
        Publish(2, goodHash: false);
        File.WriteAllText(Path.Combine(_site, "version.txt"), "2");

        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckAndUpdateAsync(_config, null));

        Assert.Equal("1", File.ReadAllText(VersionFile));
        Assert.False(Directory.Exists(Path.Combine(BaseDir, _patchDir)));
    }

    private void Publish(int version, bool goodHash)
    {
        var zip = Path.Combine(_site, "Updates", $"{version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        // The using blocks close the archive before hashing, so the hash covers the finished zip.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry($"{_patchDir}/{version}.txt").Open()))
            writer.Write($"parche {version}");

        // The good hash is uppercase hex followed by a newline, so the install test passes only if
        // the checksum comparison ignores case and surrounding whitespace.
        var hash = goodHash ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))) : new string('0', 64);
        File.WriteAllText(Path.ChangeExtension(zip, ".sha256"), hash + "\n");
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            // The URL path maps straight onto the site folder, e.g. /Updates/2.zip to
            // Updates/2.zip inside it, and missing files get a 404.
            var file = Path.Combine(_site, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_site, true);
        if (Directory.Exists(Path.Combine(BaseDir, _patchDir))) Directory.Delete(Path.Combine(BaseDir, _patchDir), true);
        if (File.Exists(VersionFile)) File.Delete(VersionFile);
        // Data is deleted only when empty, so other entries in it are kept.
        if (Directory.Exists(DataDir) && !Directory.EnumerateFileSystemEntries(DataDir).Any()) Directory.Delete(DataDir);
    }

    private sealed class Recorder : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Reports { get; } = new();
        public void Report(UpdateProgress value) => Reports.Add(value);
    }
}
