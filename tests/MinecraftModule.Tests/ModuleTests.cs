using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MinecraftModule.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void InitDiscoversInstalledPluginsWithTheirSpiGetNames()
		{
			using var host = new TestHost(path =>
			{
				Directory.CreateDirectory(Path.Combine(path, "plugins"));
				// The name has the form id-vVersion.jar, and discovery is expected to list it
				// under its SpiGet name, HomeBase. Handmade.jar has no id, so it is listed as an
				// external plugin.
				File.WriteAllText(Path.Combine(path, "plugins", "21002-v50290.jar"), "");
				File.WriteAllText(Path.Combine(path, "plugins", "Handmade.jar"), "");
			});

			// Discovery is awaited through its log line before the installed list is read.
			TestHost.Until(() => host.Log.Has("Finished plugin discovery"), "plugin discovery");
			string installed = host.Api.BukGetInstalledPlugins().Data;
			Assert.Contains("\"name\":\"HomeBase\"", installed);
			Assert.Contains("Handmade (External Plugin)", installed);
		}

		[Fact]
		public void ASettingChangedThroughTheHostLandsInServerProperties()
		{
			using var host = new TestHost();
			var settings = host.Module.settings;
			host.Module.SaveMinecraftServerSettings(true);

			// The stub's SetValue raises SettingModified for each change. server.properties is
			// read right after these calls with no wait, so every change must already be written
			// by the time SetValue returns.
			settings.SetValue("MinecraftModule.Game.HardcoreMode", "true");
			settings.SetValue("MinecraftModule.Game.Difficulty", "Hard");
			settings.SetValue("MinecraftModule.Minecraft.Compression", "lz4");
			settings.SetValue("MinecraftModule.Limits.MaxPlayers", "7");
			string[] lines = File.ReadAllLines(Path.Combine(host.ServerPath, "server.properties"));
			Assert.Contains("hardcore=true", lines);
			// "Hard" is parsed case-insensitively into the enum by the stub setter and must be
			// written as the number 3.
			Assert.Contains("difficulty=3", lines);
			Assert.Contains("region-file-compression=lz4", lines);
			Assert.Contains("max-players=7", lines);
			// The IPv6 port is expected to be the game port plus one.
			Assert.Contains("server-portv6=" + (settings.Minecraft.PortNumber + 1), lines);

			settings.SetValue("MinecraftModule.Java.CustomOpts", "java -Xmx2G -XX:+UseG1GC -Dlog4j=x -jar server.jar nogui");
			// Of the whole command line, only -XX:+UseG1GC may be left. The java command, -Xmx2G,
			// the -D option, -jar with its file and nogui are all dropped.
			Assert.Equal("-XX:+UseG1GC", settings.Java.CustomOpts.Trim());
			// Checking first that the stream is something else shows that the switch to
			// SpecificVersion comes from setting SpecificPaperVersion.
			Assert.NotEqual(MCConfig.ReleaseStream.SpecificVersion, settings.Minecraft.ReleaseStream);
			settings.SetValue("MinecraftModule.Minecraft.SpecificPaperVersion", "1.21.4");
			Assert.Equal(MCConfig.ReleaseStream.SpecificVersion, settings.Minecraft.ReleaseStream);
		}

		[Fact]
		public void TheChoiceListsComeFromTheServerFolderTheGameAndThisMachine()
		{
			using var host = new TestHost(path =>
			{
				File.WriteAllText(Path.Combine(path, "paper.jar"), "");
				File.WriteAllText(Path.Combine(path, "forge-installer.jar"), "");
				Directory.CreateDirectory(Path.Combine(path, "survival"));
				File.WriteAllText(Path.Combine(path, "survival", "level.dat"), "");
				Directory.CreateDirectory(Path.Combine(path, "logs"));
			});
			// Adds the module name to build the Module.Section.Field node that the stub's Find
			// splits apart.
			object Choices(string setting) => host.Module.settings.GetSelectionValues("MinecraftModule." + setting, host.App);

			// "[Autoselect]" comes first, then the server jars; forge-installer.jar must not be
			// offered.
			Assert.Equal(new[] { "[Autoselect]", "paper.jar" }, Choices("Minecraft.ServerJAR"));
			// Only folders holding level.dat count as worlds, so logs is left out.
			Assert.Equal(new[] { "survival" }, Choices("Minecraft.LevelName"));
			Assert.Contains("AMPLIFIED", (IEnumerable<string>)Choices("Minecraft.WorldType"));
			Assert.Contains("creative", (IEnumerable<string>)Choices("Game.GameMode"));
			Assert.Contains("127.0.0.1", (IEnumerable<string>)Choices("Minecraft.ServerIPBinding"));

			// The keys are the bin/java paths of the JVMs under /usr/lib/jvm, compared sorted
			// because the order is not checked. A machine without that folder must give an empty
			// list.
			var javas = (IDictionary<string, string>)Choices("Java.JavaVersion");
			var installed = Directory.Exists("/usr/lib/jvm") ? Directory.GetDirectories("/usr/lib/jvm").Where(d => File.Exists(Path.Combine(d, "bin", "java"))) : Enumerable.Empty<string>();
			Assert.Equal(installed.Select(d => Path.Combine(d, "bin", "java")).OrderBy(p => p), javas.Keys.OrderBy(p => p));
		}
	}
}
