/*
 * Checks that MiroroConfig.Load reads nested JSON sections into a derived config: Brand.ServerName
 * surfaces as ServerName and Update.RetryCount keeps 5.
 */
using Miroro.Launcher.Services;
using Miroro.Shared;
using Xunit;

namespace Miroro.Tests.Shared;

/// <summary>Lecture du fichier de configuration.</summary>
public class ConfigTests
{
    [Fact]
    public void DerivedConfigIsReadFromItsFile()
    {
        using var folder = new TestFolder();
        var file = folder.Write("launcher.config.json", "{\"Brand\":{\"ServerName\":\"Serveur test\"},\"Update\":{\"RetryCount\":5}}");

        var config = MiroroConfig.Load<LauncherConfig>(file);

        Assert.Equal("Serveur test", config.ServerName);
        Assert.Equal(5, config.Update.RetryCount);
    }
}
