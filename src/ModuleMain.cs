/*
 * Hosts the game-server module. The constructor loads the module configuration, Init builds the
 * update, plugin, application and web-API objects around it, and PostInit starts a recurring
 * update check. Setting changes go through Game_SettingModified, which corrects a few values and
 * then copies tagged settings into the server.properties key=value file. That file is read again
 * into the shared MinecraftServerSettings dictionary before each change and written out whole by
 * SaveMinecraftServerSettings.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MinecraftModule
{
	public class ModuleMain : AppModule
	{
		public ILogger log;
		public MCConfig settings;
		public IConfigSerializer config;
		private readonly IPlatformInfo currentPlatform;
		public SupportedOS os;
		public UpdateManager updates;
		public IRunningTasksManager tasks;
		private MinecraftApp app;

		private Dictionary<string, string> MinecraftServerSettings;
		private const string MinecraftServerConfigFile = "server.properties";

		public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager)
		{
			this.log = log;
			this.config = config;
			this.currentPlatform = currentPlatform;
			os = currentPlatform.OS;
			tasks = taskManager;
			settings = config.Load<MCConfig>("", true, null);
		}

		public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
		{
			// Subscribed before anything else is built, so every later setting change reaches
			// server.properties.
			settings.SettingModified += Game_SettingModified;

			updates = new UpdateManager(log, settings, tasks, os);
			PluginManager pm = new PluginManager(settings, log);
			// Runs synchronously until its first metadata request and then returns. External jars
			// are listed at once, and managed plugins appear only when their metadata arrives.
			pm.DiscoverPlugins();

			app = new MinecraftApp(this);
			Application = app;

			updates.OutputReceived = delegate (string data)
			{
				app.InjectOutput("Installer", data);
			};

			APIMethods = new WebMethods(pm, tasks, log, app, currentPlatform, settings);
		}

		public override void PostInit()
		{
			// Runs detached from startup. The first check happens immediately, then one hour after
			// each check finishes, for the life of the process.
			Task.Run(async () =>
			{
				while(true)
				{
					await updates.CheckForMinecraftUpdates();
					await Task.Delay(TimeSpan.FromHours(1));
				}
			});
		}

		private void Game_SettingModified(object sender, SettingModifiedEventArgs e)
		{
			if (e.NodeName == null)
				return;

			// Any node name ending in ".Specific" plus an optional word and "Version" (for example
			// "X.SpecificVersion") pins the release stream to SpecificVersion.
			if (Regex.IsMatch(e.NodeName, "\\.Specific\\w*Version$"))
			{
				settings.Minecraft.ReleaseStream = MCConfig.ReleaseStream.SpecificVersion;
				settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => settings.Minecraft.ReleaseStream));
			}
			else if (e.NodeName == "MinecraftModule.Java.CustomOpts")
			{
				// Strips -Xms/-Xmx sizes, any -jar clause, nogui, a bare "java " and -D
				// properties. For example, "-Xmx4g -XX:+UseG1GC nogui" becomes "-XX:+UseG1GC ".
				settings.Java.CustomOpts = settings.Java.CustomOpts
					.RegexReplace(@"-Xm[sx]\d+[mg]\s?|\s?-jar .+?\.jar ?|nogui|java\s|-D.+\s", "", RegexOptions.IgnoreCase);
				settings.NotifySettingModified(this, new SettingModifiedEventArgs(() => settings.Java.CustomOpts));
			}

			// Reads the file again so that edits made outside the module are kept. If the file
			// exists but cannot be read, nothing is written.
			if (!LoadMinecraftServerSettings())
				return;

			// Only keys already present in the file are updated here. A tag missing from the file
			// is added only by SaveMinecraftServerSettings(true).
			if (e.SettingInfo != null && !string.IsNullOrEmpty(e.SettingInfo.Tag) && MinecraftServerSettings.ContainsKey(e.SettingInfo.Tag))
			{
				string value = e.NewValue.ToString();
				// Booleans become "true"/"false", and enums become their underlying number, so an
				// enum member with value 2 is written as "2".
				if (e.NewValue is bool)
				{
					value = value.ToLower();
				}
				else if (e.NewValue.GetType().IsEnum)
				{
					value = Convert.ChangeType(e.NewValue, Enum.GetUnderlyingType(e.NewValue.GetType())).ToString();
				}
				MinecraftServerSettings[e.SettingInfo.Tag] = value;
			}
			SaveMinecraftServerSettings(false);
		}

		/// <summary>
		/// Returns false only when reading fails. A missing file gives an empty dictionary and
		/// true, so a later save creates the file.
		/// </summary>
		private bool LoadMinecraftServerSettings()
		{
			MinecraftServerSettings = new Dictionary<string, string>();
			string path = Path.Combine(settings.Minecraft.ServerPath, MinecraftServerConfigFile);

			if (!File.Exists(path)) { return true; }

			IEnumerable<string> rawData;
			try
			{
				rawData = File.ReadLines(path);
			}
			catch (Exception ex)
			{
				log.Error($"Unable to read existing Minecraft server settings: {ex.Message}");
				log.WriteException(ex);
				return false;
			}

			foreach (string line in rawData)
			{
				if (!line.StartsWith("#"))
				{
					// Splits on the first '=' only, so "motd=a=b" gives key "motd" and value
					// "a=b". Lines without '=' are dropped, and a repeated key keeps its last
					// value.
					var pair = line.Split(new[] { '=' }, 2);
					if (pair.Length == 2)
					{
						MinecraftServerSettings[pair[0]] = pair[1];
					}
				}
			}
			return true;
		}

		/// <summary>
		/// When __ENT_NOWRITEGAMESETTINGS is set, only these keys are copied from the configuration
		/// into the file during a full save.
		/// </summary>
		private readonly string[] legacymig_OnlyWriteNetSettings = { "max-players", "server-ip", "server-port", "server-portv6" };

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void SaveMinecraftServerSettings(bool OverwriteAll = false)
		{
			// A full save reloads the file and then overlays every enabled tagged value from all
			// sections. Without it, the dictionary from the last load is written as it stands, so
			// a load must have run first.
			if (OverwriteAll)
			{
				if (!LoadMinecraftServerSettings())
					return;
				foreach (var setting in settings.Sections.SelectMany(s => s.Value.GetTaggedValues(includeDisabled: false)))
				{
					string value = (setting.Value ?? "").ToString();
					if (setting.Value is bool)
					{
						value = setting.Value.ToString().ToLower();
					}
					else if ((setting.Value ?? "").GetType().IsEnum)
					{
						value = Convert.ChangeType(setting.Value, Enum.GetUnderlyingType(setting.Value.GetType())).ToString();
					}
					if (!settings.Minecraft.__ENT_NOWRITEGAMESETTINGS || legacymig_OnlyWriteNetSettings.Contains(setting.Key))
						MinecraftServerSettings[setting.Key] = value;
				}
			}
			// The IPv6 port follows the configured port, not the file, so PortNumber 25565 gives
			// server-portv6=25566.
			if (MinecraftServerSettings.ContainsKey("server-port"))
			{
				MinecraftServerSettings["server-portv6"] = (settings.Minecraft.PortNumber + 1).ToString();
			}

			// Keys are written in sorted order, and '#' lines were skipped on load, so comments in
			// the file are lost on every write.
			var lines = MinecraftServerSettings.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Key + "=" + kvp.Value).ToArray();

			string file = Path.Combine(settings.Minecraft.ServerPath, MinecraftServerConfigFile);
			try
			{
				File.WriteAllLines(file, lines);
			}
			catch (Exception ex)
			{
				log.Debug($"Failed to write Minecraft config file: {ex.Message}");
				return;
			}
		}

		public override bool HasFrontendContent => true;

		public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);
	}
}
