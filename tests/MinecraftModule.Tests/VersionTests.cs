/*
 * Checks that the module's Minecraft update check fills every version selection list from the data
 * the StandInServer serves. ListedVersions maps each setting to one value its list must contain.
 * The second test serves a copy of that data without the Paper feed through its own StandInServer
 * and expects only the Paper list to stay empty.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WebServices;
using Xunit;

namespace MinecraftModule.Tests
{
	public class VersionTests
	{
		/// <summary>
		/// Each value must appear among the choices for its setting once the update check has run.
		/// </summary>
		private static readonly Dictionary<string, string> ListedVersions = new Dictionary<string, string>
		{
			["SpecificVersion"] = "1.21.9",
			["SpecificPaperVersion"] = "1.21.8",
			["SpecificPurpurVersion"] = "1.20.6",
			["FabricMCVersion"] = "1.21.7",
			["FabricLoaderVersion"] = "0.17.3",
			["FabricInstallerVersion"] = "1.1.2",
			["SpecificForgeVersion"] = "1.21.8-58.0.4",
			["SpecificNeoForgeVersion"] = "21.9.3-beta",
			["SpecificSpongeVersion"] = "1.21.8-16.0.0-RC2210",
			["SpecificSpigotVersion"] = "1.21.9",
			["FTBModpack"] = "Ironvale",
		};

		private static List<string> Choices(TestHost host, string setting) =>
			((IEnumerable<string>)host.Module.settings.GetSelectionValues("MinecraftModule.Minecraft." + setting, host.App)).ToList();

		[Fact]
		public void PostInitsUpdateCheckFillsEveryVersionList()
		{
			using var host = new TestHost();
			host.Module.PostInit();
			// PostInit does not wait for the check, so the test polls for its completion log line.
			TestHost.Until(() => host.Log.Has("[Installer] Minecraft update check complete."), "the update check");

			foreach (var listed in ListedVersions)
				Assert.Contains(listed.Value, Choices(host, listed.Key));
			var packs = (IDictionary<string, string>)host.Module.settings.GetSelectionValues("MinecraftModule.Minecraft.FTBModpackNew", host.App);
			Assert.Equal("FTB Driftwood", packs["101"]);
		}

		[Fact]
		public async Task AFeedThatFailsLeavesTheOthersListed()
		{
			// The served data tree is copied into a temp folder, so one file can be removed
			// without touching the shared copy.
			string data = Directory.CreateTempSubdirectory("feeds").FullName, served = Path.Combine(AppContext.BaseDirectory, "data");
			foreach (string file in Directory.GetFiles(served, "*", SearchOption.AllDirectories))
			{
				string copy = Path.Combine(data, Path.GetRelativePath(served, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			// Without this file, the Paper version request fails.
			File.Delete(Path.Combine(data, "api.papermc.io", "v2", "projects", "paper"));
			var web = new StandInServer(data);
			web.Start();
			using var host = new TestHost();
			try
			{
				StandInNetwork.Use(web.Url);
				// Here the check is awaited directly, so no polling is needed.
				await host.Module.updates.CheckForMinecraftUpdates();
			}
			finally
			{
				// The shared server's URL is restored even if the check throws, because later
				// tests in the process rely on it.
				StandInNetwork.Use(TestHost.Web.Url);
				web.Stop();
				Directory.Delete(data, true);
			}

			Assert.Empty(Choices(host, "SpecificPaperVersion"));
			// The failed feed has to be reported in the log under the name Paper.
			Assert.True(host.Log.Has("Paper"));
			foreach (var listed in ListedVersions.Where(l => l.Key != "SpecificPaperVersion"))
				Assert.Contains(listed.Value, Choices(host, listed.Key));
		}
	}
}
