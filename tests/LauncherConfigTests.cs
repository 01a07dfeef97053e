/*
 * Checks that Load reads Config.bin from the test's base directory and fails on bad or missing
 * files, and that the banners index URL falls back correctly.
 */
using System.Text.Json;

namespace LauncherSolneRo.Tests;

public class LauncherConfigTests
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "Config.bin");

    [Fact]
    public void LoadReadsConfigBinBesideTheLauncherAndThrowsWhenMissingOrBad()
    {
        // The finally block deletes the written Config.bin even if an assertion fails, so the
        // missing-file check after it sees no file.
        try
        {
            File.WriteAllText(ConfigPath, """{ "RssUrl": "http://localhost:5080/news.xml", "ServerIP": "localhost", "GameServerPort": 44405 }""");
            var config = LauncherConfig.Load();
            Assert.Equal("http://localhost:5080/news.xml", config.RssUrl);
            Assert.Equal("localhost", config.ServerIP);
            Assert.Equal(44405, config.GameServerPort);

            File.WriteAllText(ConfigPath, "no es json");
            // Text that is not JSON makes the serializer throw JsonException, not the
            // InvalidDataException that Load raises for a null result.
            Assert.Throws<JsonException>(LauncherConfig.Load);
        }
        finally
        {
            File.Delete(ConfigPath);
        }
        Assert.Throws<FileNotFoundException>(LauncherConfig.Load);
    }

    [Fact]
    public void BannersIndexComesFromItsSettingElseFromTheBaseUrl()
    {
        Assert.Equal("http://web/idx.txt",
            new LauncherConfig { BannersIndexUrl = "http://web/idx.txt", LauncherBaseUrl = "http://base/" }.ResolveBannersIndexUrl());
        Assert.Equal("http://base/banners.txt", new LauncherConfig { LauncherBaseUrl = "http://base/" }.ResolveBannersIndexUrl());
        Assert.Equal("", new LauncherConfig().ResolveBannersIndexUrl());
    }
}
