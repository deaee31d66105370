/*
 * Tracks plugin jars in the server's plugins folder and fills in their details from the Spiget
 * API. Managed jars are named {id}-v{version}[__part].jar by ProposePluginFilename.
 * DiscoverPlugins parses that pattern back into resource ids, lists other jars as external entries
 * with negative ids, then fetches each resource in turn and copies its fields into the entries it
 * found. InstalledPlugins is the shared list: RemovePlugin deletes a jar by id and drops its
 * entry, and AddInstalledPlugin appends one.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ModuleShared;

namespace MinecraftModule
{
	public class PluginManager
	{
		private readonly MCConfig config;
		private readonly ILogger log;
		public List<PluginEntry> InstalledPlugins { get; private set; } = new List<PluginEntry>();
		public const string SpigetServerURI = "https://api.spiget.org/v2/";
		private const string PluginsRoot = "plugins";

		public PluginManager(MCConfig MCConfig, ILogger log)
		{
			config = MCConfig;
			this.log = log;
			InstalledPlugins = new List<PluginEntry>();
		}

		#region System
		/// <summary>
		/// Builds a new client on each call, with a fixed User-Agent and no proxy.
		/// </summary>
		public static WebClient GetSpiGetWebclient()
		{
			return new WebClient()
			{
				Headers =
				{
					[HttpRequestHeader.UserAgent] = "CaldaNix/AMP-Minecraft"
				},
				Proxy = null
			};
		}
		#endregion

		#region API-Related Discovery
		/// <summary>
		/// Fetches resources/{id} under the base URI and deserialises it. Any network or JSON
		/// failure is logged and returned as null instead of an exception.
		/// </summary>
		public static async Task<PluginEntry> GetPluginInfo(int id)
		{
			try
			{
				WebClient Client = GetSpiGetWebclient();

				string uri = string.Format("{0}resources/{1}", SpigetServerURI, id);

				return JsonConvert.DeserializeObject<PluginEntry>(await Client.DownloadStringTaskAsync(uri));
			}
			catch (Exception ex)
			{
				Utilities.DefaultLogger.WriteException(ex);
				return null;
			}
		}
		#endregion

		public string ProposePluginFilename(PluginEntry plugin, string multiPart = "", bool filenamePartOnly = false)
		{
			// Only letters, digits, spaces and hyphens survive in the part. Plugin 1234 at version
			// 5678 with part "core!" gives 1234-v5678__core.jar.
			string multiString = string.IsNullOrEmpty(multiPart) ? "" : "__" + Regex.Replace(multiPart, "[^a-zA-Z0-9 -]", "");
			string filename = $"{plugin.id}-v{plugin.version.id}{multiString}.jar";
			if (filenamePartOnly) { return filename; }
			return Path.Combine(config.Minecraft.ServerPath, PluginsRoot, filename);
		}

		public string PluginBasePath => Path.Combine(config.Minecraft.ServerPath, PluginsRoot);

		public bool RemovePlugin(int id)
		{
			if (InstalledPlugins == null) { return false; }
			var plugin = InstalledPlugins.FirstOrDefault(p => p.id == id);

			if (plugin == null)
				return false;

			try
			{
				// External entries keep their recorded file name, and the proposed name is used
				// only when none was recorded.
				plugin.PluginFilename ??= ProposePluginFilename(plugin);
				log.Activity($"Deleting plugin {plugin.name} ({plugin.PluginFilename})");
				// File.Delete does not throw for a file that is already gone, so the entry is
				// still removed in that case.
				File.Delete(Path.Combine(PluginBasePath, plugin.PluginFilename));
				InstalledPlugins.Remove(plugin);
				return true;
			}
			catch (Exception e)
			{
				log.Error($"Unable to delete plugin: '{plugin.name}' - {e}");
				return false;
			}
		}

		public void AddInstalledPlugin(PluginEntry p)
		{
			InstalledPlugins.Add(p);
		}

		/// <summary>
		/// Requests run one after another, and ids whose lookup returns null are left out of the
		/// result.
		/// </summary>
		private async Task<List<PluginEntry>> GetPluginsByIds(IEnumerable<int> PluginIds)
		{
			var result = new List<PluginEntry>();

			foreach (var id in PluginIds)
			{
				var entry = await GetPluginInfo(id);
				if (entry != null)
				{
					result.Add(entry);
				}
			}

			return result;
		}

		public async void DiscoverPlugins()
		{
			log.Debug("Checking for installed plugins and retrieving metadata. (async)");

			// Cleared before any await, so readers see an empty or partial list until discovery
			// finishes.
			InstalledPlugins.Clear();
			string managedplugins_folder = Path.Combine(config.Minecraft.ServerPath, PluginsRoot);
			if (!Directory.Exists(managedplugins_folder))
			{
				try
				{
					Directory.CreateDirectory(managedplugins_folder);
				}
				catch (Exception e)
				{
					log.Error("The Plugins directory does not exist, and it couldn't be created.");
					log.WriteException(e);
					return; // can't do anything here
				}
			}

			var discoveredPlugins = new Dictionary<int, PluginEntry>();
			lock (InstalledPlugins)
			{
				DirectoryInfo di = new DirectoryInfo(managedplugins_folder);
				IEnumerable<FileInfo> _files = Enumerable.Empty<FileInfo>();
				try { _files = di.GetFiles("*.jar"); }
				catch (Exception e)
				{
					log.Warning($"Unable to query list of installed plugins in {di.FullName}: {e.Message}");
					return;
				}

				int extPluginCount = -1;
				// Going by creation time numbers external jars -1, -2, … in that order and lets
				// later files with the same id overwrite earlier ones.
				foreach (FileInfo file in _files.OrderBy(f => f.CreationTime))
				{
					string innerName = Path.GetFileNameWithoutExtension(file.Name);
					// Lazy groups with an optional __part anchored at the end: "1234-v5678__core"
					// gives id 1234, version 5678 and part core. Names without "-v" or "_v" become
					// external entries.
					var regexMatch = Regex.Match(innerName, @"^(.+?)[-_]v(.+?)(__(.+?))?$");
					if (!regexMatch.Success)
					{
						PluginEntry externalPlugin = new PluginEntry
						{
							id = extPluginCount,
							PluginFilename = file.Name,
							name = innerName + " (External Plugin)",
							tag = "Not managed by AMP",
						};
						extPluginCount--;
						InstalledPlugins.Add(externalPlugin);
						continue;
					}

					// Matching names whose id or version is not numeric, such as "tool-v7.2", are
					// skipped and not listed at all.
					if (!(int.TryParse(regexMatch.Groups[1].Value, out int id) && int.TryParse(regexMatch.Groups[2].Value, out int version))) { continue; }

					bool multi = regexMatch.Groups[4].Success;
					string multipart = "";
					if (multi && regexMatch.Groups[4].Value is string i) { multipart = i; }

					PluginEntry plugin = null;
					// A repeated id updates version.id and the file name, while installedVersion
					// keeps the number from the first file seen.
					if (discoveredPlugins.ContainsKey(id))
					{
						plugin = discoveredPlugins[id];
						plugin.version.id = version;
						plugin.PluginFilename = file.Name;
					}
					else
					{
						plugin = new PluginEntry
						{
							id = id,
							PluginFilename = file.Name,
							installedVersion = version
						};
						discoveredPlugins.Add(id, plugin);
					}
				}
			}

			// Only positive ids are looked up, because external entries are already in
			// InstalledPlugins.
			IEnumerable<int> ids = discoveredPlugins.Where(p => p.Value.id > 0).Select(p => p.Key);
			if (!ids.Any()) { return; }
			// Copied field by field into the discovered entries, so their local file name and
			// installedVersion survive the metadata merge.
			foreach (var plugin in (await GetPluginsByIds(ids)).Where(p => discoveredPlugins.ContainsKey(p.id)))
			{
				if (plugin == null) { continue; }
				discoveredPlugins[plugin.id].name = plugin.name;
				discoveredPlugins[plugin.id].tag = plugin.tag;

				discoveredPlugins[plugin.id].version = plugin.version;
				discoveredPlugins[plugin.id].versions = plugin.versions;

				discoveredPlugins[plugin.id].icon = plugin.icon;

				discoveredPlugins[plugin.id].author = plugin.author;
				discoveredPlugins[plugin.id].category = plugin.category;

				discoveredPlugins[plugin.id].downloads = plugin.downloads;
				discoveredPlugins[plugin.id].likes = plugin.likes;

				discoveredPlugins[plugin.id].file = plugin.file;
			}

			// Managed plugins are appended after the external ones.
			InstalledPlugins.AddRange(discoveredPlugins.Values);

			log.Debug("Finished plugin discovery.");
		}

		public class PluginEntry
		{
			public int id { get; set; }

			/// <summary>
			/// Derived from id and excluded from JSON, as is PluginFilename, which is only ever set
			/// locally.
			/// </summary>
			[JsonIgnore]
			public string DownloadURL
			{
				get { return $"{SpigetServerURI}resources/{id}/download"; }
			}

			[JsonIgnore]
			public string PluginFilename { get; set; }

			public string name { get; set; }
			public int likes { get; set; }
			public string tag { get; set; }

			public int downloads { get; set; }
			public int installedVersion { get; set; }

			/// <summary>
			/// Nested objects start non-null on construction, so discovery can set version.id
			/// before any metadata arrives.
			/// </summary>
			public PluginFile file { get; set; } = new PluginFile();
			public PluginId author { get; set; } = new PluginId();
			public PluginId category { get; set; } = new PluginId();
			public PluginId version { get; set; } = new PluginId();
			public List<PluginId> versions { get; set; } = new List<PluginId>();

			public PluginIcon icon { get; set; } = new PluginIcon();
			public Dictionary<string, string> links { get; set; } = new Dictionary<string, string>();
		}

		public class PluginIcon
		{
			public string url { get; set; }
			public string data { get; set; }
		}

		public class PluginFile
		{
			public string type { get; set; }
			public float size { get; set; }
			public string sizeUnit { get; set; }
			public string url { get; set; }
		}

		public class PluginId
		{
			public int id { get; set; }
		}
	}
}
