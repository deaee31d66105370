using Ionic.Zip;
using ModuleShared;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftModule.Tests
{
	public class PluginTests
	{
		[Fact]
		public void TheRepositoryListsSortsFiltersAndSearchesSpiGet()
		{
			using var host = new TestHost();
			Assert.Contains("\"World Management\"", WebMethods.BukGetCategories().Data);
			// The popular list must start with plugin 21002.
			Assert.StartsWith("[{\"id\":21002,", WebMethods.BukGetPopularPlugins().Data);
			// The chat category must hold ChatTint and not HomeBase.
			string chat = WebMethods.BukGetPluginsForCategory("10", 1, 10).Data;
			Assert.Contains("ChatTint", chat);
			Assert.DoesNotContain("HomeBase", chat);
			Assert.Contains("\"name\":\"Terra Tools\"", WebMethods.BukGetPluginInfo(21003).Data);
			Assert.Contains("Service Unavailable", WebMethods.BukGetPluginInfo(404).Data);
			Assert.Contains("ChatGuard", WebMethods.BukGetSearch("guard", 1, 10).Data);
			// A search with no match gives exactly "[]".
			Assert.Equal("[]", WebMethods.BukGetSearch("nothing like it", 1, 10).Data);
		}

		private static async Task Install(TestHost host, int id, string listedName)
		{
			RunningTask task = await host.Api.BukGetInstallUpdatePlugin(id);
			// Polls until the task leaves Running, since the download ends it later; a task that
			// Failed makes the next assert fail.
			TestHost.Until(() => task.State != TaskState.Running, "the install task");
			Assert.Equal(TaskState.Completed, task.State);
			// The installed list is refreshed after the install ends, so it is polled as well.
			TestHost.Until(() => host.Api.BukGetInstalledPlugins().Data.Contains(listedName), listedName + " to be listed");
		}

		[Fact]
		public async Task AJarPluginInstallsUpdatesAndIsRemoved()
		{
			using var host = new TestHost();
			// Installed jars are named id-vVersion__Name.jar.
			string jar = Path.Combine(host.ServerPath, "plugins", "21001-v50114__ChatTint.jar");

			await Install(host, 21001, "\"name\":\"ChatTint\"");
			Assert.True(File.Exists(jar));
			// Emptying the jar lets the nonzero length checked later show that the update really
			// wrote the file again.
			File.WriteAllText(jar, "");
			await Install(host, 21001, "\"name\":\"ChatTint\"");
			// A second install of an id already present takes the update path and logs it.
			Assert.True(host.Log.Has("Updating the plugin 'ChatTint'"));
			Assert.NotEqual(0, new FileInfo(jar).Length);

			host.Api.BukGetRemovePlugin(21001);
			Assert.False(File.Exists(jar));
			// Removal starts discovery again, and ChatTint must be gone once that finishes.
			TestHost.Until(() => host.Log.Has("Finished plugin discovery"), "rediscovery");
			Assert.DoesNotContain("ChatTint", host.Api.BukGetInstalledPlugins().Data);
		}

		[Fact]
		public async Task AZipPluginIsUnpackedIntoThePluginsFolderAndRemoved()
		{
			using var host = new TestHost();
			string plugins = Path.Combine(host.ServerPath, "plugins");

			await Install(host, 21003, "\"name\":\"Terra Tools\"");
			// The jar in the zip is renamed with the id and version, the readme gets the id as a
			// prefix, and the zip's folder is kept under plugins.
			Assert.True(File.Exists(Path.Combine(plugins, "21003-v50377__TerraTools.jar")));
			Assert.True(File.Exists(Path.Combine(plugins, "21003_README.txt")));
			Assert.True(File.Exists(Path.Combine(plugins, "TerraTools", "config.yml")));

			host.Api.BukGetRemovePlugin(21003);
			Assert.False(File.Exists(Path.Combine(plugins, "21003-v50377__TerraTools.jar")));
		}

		[Fact]
		public void AModpackWithAModsFolderIsInstalledIntoTheServerFolder()
		{
			using var host = new TestHost(path =>
			{
				// pack.zip has a mods folder as well as a config file; other.zip has no mods
				// folder, so installing it has to fail.
				using var pack = new ZipFile();
				pack.AddDirectoryByName("mods");
				pack.AddEntry("mods/tech.jar", "jar");
				pack.AddEntry("config/tech.cfg", "cfg");
				pack.Save(Path.Combine(path, "pack.zip"));
				using var noMods = new ZipFile();
				noMods.AddEntry("readme.txt", "text");
				noMods.Save(Path.Combine(path, "other.zip"));
			});

			Assert.True(host.Api.InstallModpack("pack.zip").Status);
			// Both the mods and config entries land relative to the server folder.
			Assert.Equal("jar", host.ReadFile("mods/tech.jar"));
			Assert.Equal("cfg", host.ReadFile("config/tech.cfg"));
			Assert.False(host.Api.InstallModpack("other.zip").Status);
		}
	}
}
