using System.IO;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class LoadTests : PluginSession
    {
        [Fact]
        public void LoadsPatchesAndWritesConfig()
        {
            Frames(13);
            Assert.Equal(7, System.Text.RegularExpressions.Regex.Matches(Log, "1 remplacement\\(s\\), 1 attendu\\(s\\)\\.").Count);
            Assert.Contains("Mode 8 joueurs 0.1.18 chargé.", Log);
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("Enabled = true", config);
        }
    }
}
