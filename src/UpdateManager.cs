/*
 * Downloads version lists for Minecraft, its server variants and FTB modpacks from their public
 * feeds and keeps each result in a public field. CheckForMinecraftUpdates starts every feed at
 * once and waits for all of them. Each feed goes through Fetch, which passes the downloaded text
 * to a parse callback that assigns the field. A feed that fails to download or parse is logged and
 * reported through OutputReceived, and its field keeps its previous value. Need turns a missing
 * required part into a parse failure.
 */
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace MinecraftModule
{
	public class UpdateManager
	{
		private readonly ILogger log;

		/// <summary>
		/// Optional progress callback; it gets the start and end messages and one line for each
		/// failed feed.
		/// </summary>
		public Action<string> OutputReceived;
		/// <summary>
		/// Maps pack id to pack details; it is replaced as a whole, and only after the pack list
		/// and every per-pack fetch have finished.
		/// </summary>
		public Dictionary<int, Modpack> ModpacksCache;
		public List<string> FTBModPacks;
		public VersionManifest MinecraftVersionInfo;
		public ForgeVersions ForgeVersionInfo;
		public ForgeVersions NeoForgeVersionInfo;
		public List<string> SpigotVersions;
		public SpongeMetadata SpongeVersionInfo;
		public List<string> PaperVersions;
		public List<string> PurpurVersions;
		public List<string> FabricMCVersions;
		public List<string> FabricLoaderVersions;
		public List<string> FabricInstallerVersions;

		public UpdateManager(ILogger log, MCConfig settings, IRunningTasksManager tasks, SupportedOS os)
		{
			this.log = log;
		}

		public async Task CheckForMinecraftUpdates()
		{
			OutputReceived?.Invoke("Checking for Minecraft updates...");
			const string fabric = "https://meta.fabricmc.net/v2/versions/";
			// Every fetch catches its own failure, so WhenAll waits for all feeds and the
			// completion message is always sent. The Spigot page is scraped for links, so
			// href="1.20.4.json" gives 1.20.4, and only names starting with 1. are kept.
			await Task.WhenAll(
				Fetch("Minecraft", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
					data => MinecraftVersionInfo = Need(JsonConvert.DeserializeObject<VersionManifest>(data), m => m.versions)),
				Fetch("Paper", "https://api.papermc.io/v2/projects/paper",
					data => PaperVersions = Need(JObject.Parse(data)["versions"]?.ToObject<List<string>>(), v => v)),
				Fetch("Purpur", "https://api.purpurmc.org/v2/purpur",
					data => PurpurVersions = Need(JObject.Parse(data)["versions"]?.ToObject<List<string>>(), v => v)),
				Fetch("Fabric game", fabric + "game", data => FabricMCVersions = JArray.Parse(data).Select(v => (string)v["version"]).ToList()),
				Fetch("Fabric loader", fabric + "loader", data => FabricLoaderVersions = JArray.Parse(data).Select(v => (string)v["version"]).ToList()),
				Fetch("Fabric installer", fabric + "installer", data => FabricInstallerVersions = JArray.Parse(data).Select(v => (string)v["version"]).ToList()),
				Fetch("Forge", "https://files.minecraftforge.net/maven/net/minecraftforge/forge/json",
					data => ForgeVersionInfo = Need(JsonConvert.DeserializeObject<ForgeVersions>(data), f => f.number)),
				Fetch("NeoForge", "https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge",
					data => NeoForgeVersionInfo = new ForgeVersions
					{
						number = Need(JObject.Parse(data)["versions"]?.ToObject<List<string>>(), v => v).Distinct().ToDictionary(v => v, v => new ForgeBuild { version = v })
					}),
				Fetch("Spigot", "https://hub.spigotmc.org/versions/",
					data => SpigotVersions = Regex.Matches(data, @"href=""(1\.[^""/]+)\.json""").Select(m => m.Groups[1].Value).Distinct().ToList()),
				Fetch("Sponge", "https://repo.spongepowered.org/repository/maven-public/org/spongepowered/spongevanilla/maven-metadata.xml",
					data => SpongeVersionInfo = Need((SpongeMetadata)new XmlSerializer(typeof(SpongeMetadata)).Deserialize(new StringReader(data)), s => s.Versioning?.Versions?.Version)),
				Fetch("FTB legacy", "https://dist.creeper.host/FTB2/static/modpacks.xml",
					data => FTBModPacks = XDocument.Parse(data).Root.Elements("modpack").Select(m => (string)m.Attribute("name")).Where(n => n != null).ToList()),
				CheckModpacks());
			OutputReceived?.Invoke("Minecraft update check complete.");
		}

		private async Task CheckModpacks()
		{
			const string api = "https://api.modpacks.ch/public/modpack/";
			Dictionary<int, Modpack> packs = null;
			// Ids are deduplicated so ToDictionary cannot throw on repeats; if the packs array is
			// missing, Need fails and packs stays null.
			await Fetch("FTB", api + "all", data => packs = Need(JObject.Parse(data)["packs"]?.ToObject<List<int>>(), p => p).Distinct().ToDictionary(id => id, id => new Modpack()));
			if (packs == null)
				return;

			// Packs are fetched concurrently and each fills its own entry; a pack whose fetch
			// fails stays in the map with Populated false and no name.
			await Task.WhenAll(packs.Select(p => Fetch("FTB pack " + p.Key, api + p.Key, data =>
			{
				JObject pack = JObject.Parse(data);
				// A reply whose status is not success fails with its own message, or with a
				// generic one when it has none.
				if ((string)pack["status"] != "success")
					throw new InvalidDataException((string)pack["message"] ?? "Unexpected data");
				p.Value.Name = Need((string)pack["name"], n => n);
				p.Value.Populated = true;
			})));
			ModpacksCache = packs;
		}

		private async Task Fetch(string name, string url, Action<string> parse)
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.UserAgent] = "CaldaNix/AMP-Minecraft";
					parse(await client.DownloadStringTaskAsync(url));
				}
			}
			catch (Exception ex)
			{
				log.Warning($"Unable to check the {name} feed: {ex.Message}");
				OutputReceived?.Invoke($"Unable to check the {name} feed: {ex.Message}");
			}
		}

		/// <summary>
		/// Returns value when both it and the part chosen by part are non-null; otherwise it throws
		/// InvalidDataException for Fetch to report. For example, a manifest with no versions array
		/// deserializes with versions null and fails here.
		/// </summary>
		private static T Need<T>(T value, Func<T, object> part) where T : class
		{
			return value != null && part(value) != null ? value : throw new InvalidDataException("Unexpected data");
		}

		public class Modpack
		{
			public string Name;
			public bool Populated;
		}

		public class VersionManifest
		{
			public List<VersionEntry> versions;
		}

		public class VersionEntry
		{
			public string id;

			public override string ToString() => id;
		}

		public class ForgeVersions
		{
			public Dictionary<string, ForgeBuild> number;
		}

		public class ForgeBuild
		{
			public string mcversion;
			public string version;

			/// <summary>
			/// A Forge entry with mcversion 1.20.1 and version 47.2.0 gives 1.20.1-47.2.0; NeoForge
			/// entries built above set only version, which is returned unchanged.
			/// </summary>
			public override string ToString() => string.IsNullOrEmpty(mcversion) ? version : $"{mcversion}-{version}";
		}

		/// <summary>
		/// Reads maven metadata nested as metadata, versioning, versions, then repeated version
		/// elements; Need requires that version list to exist.
		/// </summary>
		[XmlRoot("metadata")]
		public class SpongeMetadata
		{
			[XmlElement("versioning")] public SpongeVersioning Versioning;
		}

		public class SpongeVersioning
		{
			[XmlElement("versions")] public SpongeVersionList Versions;
		}

		public class SpongeVersionList
		{
			[XmlElement("version")] public List<string> Version;
		}
	}
}
