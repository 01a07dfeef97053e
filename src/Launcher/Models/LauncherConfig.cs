/*
 * Holds the launcher's web addresses and the game server's address and port, read from a JSON file
 * in the launcher's folder. Settings absent from the JSON keep the defaults written here.
 */
using System.IO;
using System.Text.Json;

namespace LauncherSolneRo;

public class LauncherConfig
{
    public string LauncherBaseUrl { get; set; } = "";
    public string RssUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string ForumUrl { get; set; } = "";
    public string RegisterUrl { get; set; } = "";
    public string BannersIndexUrl { get; set; } = "";
    public string ServerIP { get; set; } = "127.0.0.1";
    public int GameServerPort { get; set; } = 55901;

    // Config.bin (JSON) junto al launcher; lanza si falta o no es válido.
    public static LauncherConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Config.bin");
        // A JSON body of just null deserializes to null, and that case is what becomes the
        // InvalidDataException.
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Config.bin vacío.");
    }

    public string ResolveBannersIndexUrl()
    {
        if (!string.IsNullOrWhiteSpace(BannersIndexUrl))
            return BannersIndexUrl;

        if (!string.IsNullOrWhiteSpace(LauncherBaseUrl))
            return LauncherBaseUrl.TrimEnd('/') + "/banners.txt";

        return "";
    }
}
