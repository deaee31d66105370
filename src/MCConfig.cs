/*
 * Holds the Minecraft module's settings as an MCConfig store with four section objects, each a
 * SettingSectionStore whose fields carry attributes for the web settings page and for
 * provisioning. It also holds the enums those fields use. Drop-down lists come from static
 * selection-source methods that attributes name by type and string. Most of these read cached
 * version data through the running MinecraftApp's update object and fall back to an empty
 * collection, while the jar and world lists scan ServerPath on disk. A field or method that is
 * renamed must also be renamed in every attribute string that refers to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MinecraftModule
{
	/// <summary>
	/// Root settings store for the module; its four public section fields are what the settings
	/// layer walks, and the path strings in InlineAction parameters start from these field names.
	/// </summary>
	[Description("Minecraft")]
	public class MCConfig : SettingStore
	{
		/// <summary>
		/// Each section is built in its field initializer, so a freshly constructed MCConfig never
		/// has a null section. JarSelectionSource and WorldSelectionSource depend on this when they
		/// read c.Minecraft.ServerPath.
		/// </summary>
		public JavaSettings Java = new JavaSettings();
		public MinecraftSettings Minecraft = new MinecraftSettings();
		public GameSettings Game = new GameSettings();
		public LimitsSettings Limits = new LimitsSettings();

		/// <summary>
		/// Java launch and memory options, grouped on the settings page under the "Java and Memory"
		/// heading.
		/// </summary>
		[Serializable]
		[Description("Minecraft")]
		[SettingsGroupName("Java and Memory:memory_alt")]
		public class JavaSettings : SettingSectionStore
		{
			[Description("Full path to the java executable (java/java.exe) if it's in a non-standard location.")] public string CustomPath = "";
			
			/// <summary>
			/// The field default of 1024 matches the ProvisionSetting DefaultValue, so provisioned
			/// and unprovisioned instances start alike. Nothing in this class checks it against
			/// MinHeapSizeMB; the rule that max exceeds min exists only in the description text.
			/// </summary>
			[ProvisionSetting(Name = "Maximum Java heap size (Megabytes)", DefaultValue = 1024)]
			[WebSetting(Name = "Memory Limit (MB)", Unit = "MB", Description = "Java's maximum heap size. Must be greater than the minimum heap size.", BoundControlGroup = "RAM,Xmx,Xms", GroupOrder = 10)]
			public int MaxHeapSizeMB = 1024;

			/// <summary>
			/// Marked Hidden, so it carries a WebSetting but is flagged not to be shown, and it
			/// defaults to false.
			/// </summary>
			[WebSetting(Name = "Use system RAM as total", Unit = "", Description = "By default the 100% mark on the Status tab is based on the Maximum Java Heap Size. Turning this setting on uses the total system memory instead.", Hidden = true, GroupOrder = 10)]
			public bool UseSystemRAMAsTotal;

			/// <summary>
			/// Default 256, again matching its ProvisionSetting default; with the defaults the
			/// minimum (256) sits below the maximum (1024) as the description requires.
			/// </summary>
			[ProvisionSetting(Name = "Minimum Java heap size (Megabytes)", DefaultValue = 256)]
			[WebSetting(Name = "Memory pre-allocation (MB)", Unit = "MB", Description = "Java's minimum heap size. Must be lower than the maximum heap size.", BoundControlGroup = "RAM,Xms,Heap", GroupOrder = 10)]
			public int MinHeapSizeMB = 256;

			/// <summary>
			/// Free text shown as a textarea; the description says it is added to the server type's
			/// default Java arguments rather than replacing them.
			/// </summary>
			[ProvisionSetting(Name = "Additional java options", DefaultValue = "")]
			[WebSetting(Name = "Additional java options", BoundControlGroup = "Flags,Arguments,Args,Aikar", Description = "Extra arguments to pass to Java in addition to the default AMP uses for a given server type", ControlType = "Textarea", GroupOrder = 10)]
			public string CustomOpts = "";

            /// <summary>
            /// The attribute names a method on JavaSettings by string, so the private method below
            /// is found by that name and must keep it. An empty string is the starting value.
            /// </summary>
            [StringSelectionSource(typeof(JavaSettings), "JavaVersionSelectionSource", false, true)]
            [WebSetting(Name = "Java Version", Description = "Which version of Java the server should be started with for server types that rely on Java", GroupOrder = 10)]
            public string JavaVersion = "";

            /// <summary>
            /// Unlike the selection sources on MCConfig, this one has no fallback: when app is not
            /// a MinecraftApp the result is null, not an empty dictionary. Keys and values come
            /// straight from GetJavaVersions.
            /// </summary>
            private static IDictionary<string, string> JavaVersionSelectionSource(object context, IApplicationWrapper app) =>
                (app as MinecraftApp)?.GetJavaVersions();
        }

		/// <summary>
		/// Server identity, network, startup and world options. Many fields carry a BoundSetting
		/// that ties them to the named server property key, and GroupName moves individual fields
		/// into other headings such as Network or Performance.
		/// </summary>
		[Serializable]
		[Description("Minecraft")]
		[SettingsGroupName("Server and Startup:dns")]
		public class MinecraftSettings : SettingSectionStore
		{
			[WebSetting(Name = "Skip startup EULA check", Description = "Skips checking if the EULA is accepted. Note you'll still need to accept the EULA if the server prompts for it during startup.", GroupOrder = 10)]
			public bool SkipEULACheck = false;

			/// <summary>
			/// The SpecificVersion value of this stream is what the Specific*Version fields below
			/// refer to in their descriptions.
			/// </summary>
			[WebSetting(Name = "Release Stream", GroupOrder = 10)]
			public ReleaseStream ReleaseStream = ReleaseStream.Stable;
			/// <summary>
			/// A relative path, so Directory.Exists and DirectoryInfo in the jar and world scans
			/// resolve it against the process's current working directory.
			/// </summary>
			public string ServerPath = "./Minecraft/";


			/// <summary>
			/// Null by default, which the description treats as listening on any interface. Choices
			/// come from SelectionSources.IPSelectionSourcev6, named by string.
			/// </summary>
			[StringSelectionSource(typeof(SelectionSources), "IPSelectionSourcev6")]
			[WebSetting(Name = "Server IP Address", BoundSetting = "server-ip", Description = "Which IP address the Minecraft server should listen on. Leave blank to use any available interface.", GroupName = "Network:lan", GroupOrder = 10)]
			[ProvisionSetting(Name = "IP Binding", ValueName = "IPAddress", DisplayName = "Minecraft Server Address")]
			public string ServerIPBinding = null;


			[WebSetting(Name = "MOTD", Description = "Headline to show in the server list.", BoundSetting = "motd", GroupOrder = 10)]
			public string ServerMOTD = "Powered by AMP";

			[WebSetting(Name = "Disallow proxied connections", BoundSetting = "prevent-proxy-connections", Description = "Tries to prevent players who are using proxies/VPNs from joining", GroupName = "Network:lan", GroupOrder = 10)]
			public bool PreventProxy = false;

			[WebSetting(Name = "Enable LAN Visibility", BoundSetting = "enable-lan-visibility", Description = "Determines whether Bedrock servers are discoverable across the local LAN.", GroupName = "Network:lan", GroupOrder = 10)]
			public bool EnableLANVisibility;

			[WebSetting(Name = "Rate Limit", BoundSetting = "rate-limit", Description = "Sets the maximum amount of packets a user can send before getting kicked. Setting to 0 disables this feature.", Unit = "packets", GroupName = "Network:lan", GroupOrder = 10)]
			public int RateLimt = 0;

			[WebSetting(Name = "Hide Online Players", BoundSetting = "hide-online-players", Description = "If enabled, the list of online players will not be included in server status requests", GroupOrder = 10)]
			public bool HideOnlinePlayers = false;

			[WebSetting(Name = "Allow Analytics", BoundSetting = "snooper-enabled", Description = "If enabled, the Minecraft server will automatically send data back to Mojang", GroupOrder = 10)]
			public bool AllowAnalytics = false;

			[WebSetting(Name = "Require Resource Pack", BoundSetting = "require-resource-pack", Description = "If enabled, this requires the client have the specified resource pack before they connect.", GroupOrder = 10)]
			public bool RequireResourcePack = false;

			[WebSetting(Name = "Restart on errors", Description = "Automatically restart the Minecraft server if the server (or a plugin) produces a 'severe' message", GroupOrder = 10)]
			public bool RestartOnSevere;

			[WebSetting(Name = "Enable JMX monitoring", BoundSetting = "enable-jmx-monitoring", Description = "Exposes server performance information via MBean", GroupName = "Performance:speed", GroupOrder = 10)]
			public bool EnableJMX = false;

			[WebSetting(Name = "Accepts Transfers", BoundSetting = "accepts-transfers", Description = "Allows servers to accept incoming transfers via a transfer packet.", GroupName = "Network:lan", GroupOrder = 10)]
			public bool AcceptsTransfers = false;

			[WebSetting(Name = "Region File Compression", BoundSetting = "region-file-compression", Description = "Changes the algorithm for the compression of chunks in regions. \"Deflate\" uses the old algorithm. \"LZ4\" uses less CPU, but more disk space", GroupName = "Performance:speed", GroupOrder = 10)]
			public Compression Compression = Compression.deflate;

			[NoWriteIfFalse] public bool __ENT_NOWRITEGAMESETTINGS = false;

			///// Minecraft Startup ///
			[WebSetting(Name = "Server Type", GroupOrder = 10)]
			[InlineAction("Core", "UpdateApplication", DisplayText = "Download / Update")]
			public ServerType ServerType = ServerType.Official;
			

			[WebSetting(Name = "Enable TPS Monitoring", Description = "Available on selected server types", GroupOrder = 10)]
			public bool EnableTPSMonitor = true;

			/// <summary>
			/// The 'Custom' server type in this description is ServerType.Snowflake, whose display
			/// name is "Custom (Additional configuration required)".
			/// </summary>
			[WebSetting(Name = "Custom startup arguments", ControlType = "Textarea", Description = "For use only with the 'Custom' server type. Add {JarFile} to insert the selected jar file, and {Memory} for the selected memory limit", GroupOrder = 10)]
			public string CustomStartupString = "";

			[WebSetting(Name = "Custom normalizer regex", Description = "The regular expression to match all incoming lines against to normalize log entries.", GroupOrder = 10)]
			public string CustomNormalizerRegex = "";

			[WebSetting(Name = "Custom normalizer replacement", Description = "What to replace line entries with if they match the above regex.", GroupOrder = 10)]
			public string CustomNormalizerReplacement = "";

			/// <summary>
			/// This field and FTBModpackNew share the same display name. This one lists the legacy
			/// modpack set as plain strings, while the next uses a key-to-name dictionary from the
			/// newer cache.
			/// </summary>
			[StringSelectionSource(typeof(MCConfig),"FTBModpackSelectionSource",true)]
			[WebSetting(Name = "FTB Modpack", Description = "Which Feed The Beast modpack to use (If FTB is selected)", GroupOrder = 10)]
			public string FTBModpack = "";
			/// <summary>
			/// Its source returns a dictionary whose keys are the cache keys as strings and whose
			/// values are modpack names. Only entries marked Populated appear.
			/// </summary>
			[StringSelectionSource(typeof(MCConfig), "NewFTBModpackSelectionSource", true)]
			[WebSetting(Name = "FTB Modpack", Description = "Which Feed The Beast modpack to use (If FTB is selected)", GroupOrder = 10)]
			public string FTBModpackNew = "";

			/// <summary>
			/// Filled from MCVanillaVersionSelectionSource; the list is empty until the update
			/// object has loaded version info.
			/// </summary>
			[WebSetting(Name = "Official Version", Description = "When using the 'specific version' release stream, which version of Minecraft to use. Official server only.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "MCVanillaVersionSelectionSource", true)]
			public string SpecificVersion = "";

			[WebSetting(Name = "Spigot/CraftBukkit Version", Description = "When using the 'specific version' release stream, which version of the Spigot/CraftBukkit server to compile and install.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "SpigotVersionSelectionSource", true)]
			public string SpecificSpigotVersion = "";

			[WebSetting(Name = "Forge Version", Description = "Which specific version of the ForgeMod server to download. Consider [supporting the developers](https://patreon.example/forge-developer) on Patreon!", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "ForgeVersionSelectionSource", true)]
			public string SpecificForgeVersion = "";

			[WebSetting(Name = "NeoForge Version", Description = "Which specific version of the NeoForge server to download.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "NeoForgeVersionSelectionSource", true)]
			public string SpecificNeoForgeVersion = "";

			[WebSetting(Name = "Sponge Version", Description = "When using the 'specific version' release stream, which version of the Sponge server to download.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "SpongeVersionSelectionSource", true)]
			public string SpecificSpongeVersion = "";

			[WebSetting(Name = "Paper Version", Description = "When using the 'specific version' release stream, which version of the Paper server to download.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "PaperVersionSelectionSource", true)]
			public string SpecificPaperVersion = "";

			[WebSetting(Name = "Purpur Version", Description = "When using the 'specific version' release stream, which version of the Purpur server to download.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "PurpurVersionSelectionSource", true)]
			public string SpecificPurpurVersion = "";

			[WebSetting(Name = "Fabric Minecraft Version", Description = "Which version of Minecraft you want to use Fabric for", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "FabricMCVersionSelectionSource", true)]
			public string FabricMCVersion = "";

			/// <summary>
			/// No selection source is attached, so the version is typed in as free text.
			/// </summary>
			[WebSetting(Name = "Bedrock Version", Description = "Which version of Minecraft Bedrock you want to use. Get the latest version by hovering over the Download button on [Minecraft.net](https://www.minecraft.net/en-us/download/server/bedrock)", GroupOrder = 10)]
			public string SpecificBedrockVersion = "";
			[WebSetting(Name = "Fabric Loader Version", Description = "Which version of the Fabric loader to use.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "FabricLoaderVersionSelectionSource", true)]
			public string FabricLoaderVersion = "";
			[WebSetting(Name = "Fabric Installer Version", Description = "Which version of the Fabric installer to use.", GroupOrder = 10)]
			[StringSelectionSource(typeof(MCConfig), "FabricInstallerVersionSelectionSource", true)]
			public string FabricInstallerVersion = "";

			/// <summary>
			/// The list always begins with "[Autoselect]", followed by any *.jar files found
			/// directly in ServerPath. The InlineAction parameter
			/// "MinecraftModule.Minecraft.ServerJAR" is built from namespace, section field and
			/// field name, so renaming either field breaks the rescan action.
			/// </summary>
			[StringSelectionSource(typeof(MCConfig),"JarSelectionSource", false, true)]
			[WebSetting(Name = "Server JAR", Description = "Which jar file to use. [Autoselect] picks the default for the given server type.", GroupOrder = 10)]
			[InlineAction("Core", "RefreshSettingValueList", DisplayText = "Scan for new JARs", Parameters = "MinecraftModule.Minecraft.ServerJAR")]
			public string ServerJAR = "";



			/// <summary>
			/// RelatedSetting names ServerIPBinding by string, linking the port to the address
			/// field. The default 25565 matches the ProvisionSetting default.
			/// </summary>
			[ProvisionSetting(Name = "Game Port", ValueName = "TCPUDPPort", DefaultValue = 25565)]
			[WebSetting(Name = "Game Port", Unit = "TCP/UDP", BoundSetting = "server-port", Description = "Which port number the IP address should accept requests on.", GroupName = "Network:lan", GroupOrder = 10)]
			[RelatedSetting("ServerIPBinding")]
			[ReservedPortRange(1)]
			public int PortNumber = 25565;

			[ProvisionSetting(Name = "Additional server arguments", DefaultValue = "")]
			[WebSetting(Name = "Additional server arguments", Description = "Extra arguments to append at the end of those normally given to the Minecraft server, useful for doing forced spigot/paper upgrades. Don't use this for Java/GC arguments.", ControlType = "Textarea", BoundControlGroup = "Flags,Arguments,Args,forceUpgrade", GroupOrder = 10)]
			public string AdditionalOpts = "";

			[WebSetting(Name = "Suppress Garbage", Description = "Ignores garbage console output from the Minecraft server", GroupOrder = 10)]
			public bool SuppressGarbage = true;

			[WebSetting(Name = "Use Native Transport", BoundSetting = "use-native-transport", Description = "On Linux systems, improve network performance by using optimized packet sending/recieving (Recommended)", GroupName = "Network:lan", GroupOrder = 10)]
			public bool UseNativeTransport = true;

			/// <summary>
			/// The description asks for values between 64 and 1500, and the default 256 is within
			/// that range. No range check is done here.
			/// </summary>
			[WebSetting(Name = "Network Compression Threshold", BoundSetting = "network-compression-threshold", Description = "Packets below this size (in bytes) will be sent uncompresesd. Should not be lower than 64 or higher than 1500.", Unit = "bytes", GroupName = "Network:lan", GroupOrder = 10)] public int NetworkCompressionThreshold = 256;

			[WebSetting(Name = "Entity Broadcast Range", BoundSetting = "entity-broadcast-range-percentage", Description = "Controls how close entities need to be before being sent to clients. Higher values means they'll be rendered from farther away. Expressed as a percentage of the default value.", Unit = "%", GroupName = "Performance:speed", GroupOrder = 10)] public int EntityBroadcastRange = 100;

			[WebSetting(Name = "World Seed", Description = "Seed value to use for the world generator.", BoundSetting = "level-seed", GroupOrder = 10)]
			public string WorldSeed = "CaldaNixPowered";

			
			/// <summary>
			/// The default is the enum member name "DEFAULT", the same form
			/// WorldTypesSelectionSource returns, so the initial value is one of the listed
			/// choices.
			/// </summary>
			[StringSelectionSource(typeof(MCConfig), "WorldTypesSelectionSource")]
			[WebSetting(Name = "World Type", BoundSetting = "level-type", ControlType = "Combo", Description = "The type of terrain the server should generate.", GroupOrder = 10)]
			public string WorldType = WorldTypes.DEFAULT.ToString();

			[WebSetting(Name = "View Distance", BoundSetting = "view-distance", Description = "How far ahead clients can request chunk data. Higher values may degrade performance.", Unit = "chunks", GroupName = "Performance:speed", GroupOrder = 10)]
			public int ViewDistance = 10;

			[WebSetting(Name = "Simulation Distance", BoundSetting = "simulation-distance", Description = "How far away (in chunks) entities and blocks are updated. Higher values use more resources", Unit = "chunks", GroupName = "Performance:speed", GroupOrder = 10)]
			public int SimulationDistance = 10;

			[WebSetting(Name = "Enable Status", BoundSetting = "enable-status", Description = "If disabled, servers will always appear 'offline' in the server list unless players connect. This will also disable AMPs sleep mode.", GroupOrder = 10)]
			public bool EnableStatus = true;
			
			[WebSetting(Name = "Announce Player Achievements", BoundSetting = "announce-player-achievements", Description = "Whether or not to publicly announce when a player completes an achievement", GroupOrder = 10)]
			public bool AnnouncePlayerAchievements = true;

			/// <summary>
			/// Choices are subfolders of ServerPath holding a level.dat file. The default "world"
			/// only appears in the list once such a folder exists. As with ServerJAR, the rescan
			/// parameter string encodes the section and field names.
			/// </summary>
			[StringSelectionSource(typeof(MCConfig), "WorldSelectionSource")]
			[WebSetting(Name = "Level Name", BoundSetting = "level-name", ControlType = "Combo", Description = "Which world should the Minecraft server be started with.", GroupOrder = 10)]
			[InlineAction("Core", "RefreshSettingValueList", DisplayText = "Scan for new worlds", Parameters = "MinecraftModule.Minecraft.LevelName")]
			public string LevelName = "world";

			[WebSetting(Name = "Maximum World Size", BoundSetting = "max-world-size", GroupOrder = 10)]
			public int MaxWorldSize = 29999984;

			[WebSetting(Name = "World Generator Settings", BoundSetting = "generator-settings", Description = "Controls how the world generator will build the world. Requires the 'Flat' world type to be set.", GroupOrder = 10)]
			public string WorldGenSettings = "";


			[WebSetting(Name = "Generate Structures", BoundSetting = "generate-structures", Description = "Whether or not structures such as villages or mineshafts will be created", GroupOrder = 10)]
			public bool GenStructures = true;


			[WebSetting(Name = "Enable 'The Nether'", BoundSetting = "allow-nether", Description = "Whether or not 'The Nether' can be accessed via portals.", GroupOrder = 10)]
			public bool EnableNether = true;

			/// <summary>
			/// The verbatim string uses doubled quotes, so the stored text is the JSON object
			/// {"text":"A resource pack is required to connect to this server.","color":"red"}.
			/// </summary>
			[WebSetting(Name = "Resource Pack Prompt", BoundSetting = "resource-pack-prompt", Description = "The message shown to the user if they do not have the required resource pack when they are prompted for it. JSON formatted.", GroupOrder = 10)]
			public string ResourcePackPrompt = @"{""text"":""A resource pack is required to connect to this server."",""color"":""red""}";

			[WebSetting(Name = "Resource Pack URL", ControlType = "URL", BoundSetting = "resource-pack", Description = "URL of a resource pack .zip file that clients should download and use.", MaxValue="https://example.org/resourcepack.zip", GroupOrder = 10)]
			public string ResourcePackURL = "";

			[WebSetting(Name = "Resource Pack Hash", BoundSetting = "resource-pack-sha1", Description = "A SHA1 Hash of the resource pack to be used in order to verify its integrity.", GroupOrder = 10)]
			public string ResourcePackSHA1 = "";

			[WebSetting(Name = "Use Synchronous IO", BoundSetting = "sync-chunk-writes", Description = "When enabled, offers better data protection in the event of a crash or power outage at the expense of slightly slower read/write times", GroupName = "Performance:speed", GroupOrder = 10)]
			public bool SyncChunkWrites = true;

			/// <summary>
			/// Bound to "online-mode"; true keeps the server standalone, and the description ties
			/// false to running behind a proxy.
			/// </summary>
			[WebSetting(Name = "Standalone Server", BoundControlGroup = "online", BoundSetting = "online-mode", Description = "Disable this setting if the server is connected to via a proxy such as Velocity or Bungeecord. Make sure the server is not accessible directly when disabled and can only be accessed via the proxy.", GroupName = "Network:lan", GroupOrder = 10)]
			public bool StandaloneServer = true;
		}

		/// <summary>
		/// Sleep-mode, security and limit options. The section heading is "Sleep Mode", but several
		/// fields set their own GroupName, placing them under Security, Performance or Server and
		/// Startup instead.
		/// </summary>
		[Serializable]
		[Description("Minecraft")]
		[SettingsGroupName("Sleep Mode:bedtime")]
		public class LimitsSettings : SettingSectionStore
		{
			// Minimal/Safety Permissions Settings
			[WebSetting(Name = "Require approved hash", Description = "Only permit running Minecraft Server jars on the approved hash list.", GroupName = "Security:key", GroupOrder = 10)] public bool RequireApprovedHash;
			/// <summary>
			/// UseAdvancedSleep, AdvancedSleepPort and AdvancedSleepManagementScript carry no
			/// WebSetting, only NoWrite* markers, unlike their neighbours.
			/// </summary>
			[NoWriteIfFalse] public bool UseAdvancedSleep;
			[WebSetting(Name = "Sleep On Start", Description = "Puts the server to sleep immediately after starting if possible", GroupOrder = 10)] public bool SleepOnStart;
			[NoWriteIfZero] public int AdvancedSleepPort;
			/// <summary>
			/// The ProvisionSetting default is 8 while the field initializer is 20, so the starting
			/// value depends on whether the instance is created through provisioning.
			/// </summary>
			[WebSetting(Name = "Max Players", BoundSetting = "max-players", Description = "The maximum number of players on the server", Unit = "players", GroupName = "Server and Startup:dns", GroupOrder = 10)]
			[ProvisionSetting(Name = "Maximum concurrent players", DefaultValue = 8)]
			public int MaxPlayers = 20;


			//Minecraft Hash Whitelisting
			[WebSetting(Name = "Approved hash list", Description = "Acceptable hashes for the Minecraft server jar.", GroupName = "Security:key", GroupOrder = 10)]
			public List<string> HashWhitelist = new List<string>();

			[WebSetting(Name = "Auto-add official to whitelist", Description = "Automatically add official Minecraft server jars to the approved hash list.", GroupName = "Security:key", GroupOrder = 10)]
			public bool AutoWhitelistOfficial = true;
			
			/// <summary>
			/// Enabled by default; SleepWakeMode, SleepMessage, SleepDelayMinutes and DozeDelay
			/// below tune its behaviour.
			/// </summary>
			[WebSetting(Name = "Enable Sleep Mode", Description = "Save resource consumption by stopping the Minecraft server when it's empty, and automatically restarting it when someone joins. Not available on certain server types.", GroupOrder = 10)] public bool SleepMode = true;
			
			[WebSetting(Name = "Wake from sleep", Description = "When the server should wake from being in sleep mode", GroupOrder = 10)]
			public SleepWakeModes SleepWakeMode = SleepWakeModes.OnUserJoin;

			[WebSetting(Name = "Sleep Message", Description = "The message shown to clients when they try to connect to the server while it's sleeping", GroupOrder = 10)]
			public string SleepMessage = "Server starting, please reconnect...";
			/// <summary>
			/// Counted in minutes after the server becomes empty; the default is 5.
			/// </summary>
			[WebSetting(Name = "Sleep mode delay", Description = "How many minutes to wait after the server is empty before entering sleep mode", Unit = "minutes", GroupOrder = 10)]
			public int SleepDelayMinutes = 5;
			/// <summary>
			/// Applies after a wake in which nobody joins; with the default, the server sleeps
			/// again 2 minutes later.
			/// </summary>
			[WebSetting(Name = "Doze delay", Description = "If the server is woken from sleep mode but nobody joins, how many minutes it should wait before going back to sleep", Unit = "minutes", GroupOrder = 10)]
			public int DozeDelay = 2;

			/// <summary>
			/// A negative value disables the limit; the default is one million.
			/// </summary>
			[WebSetting(Name = "Max chained neighbour updates", BoundSetting = "max-chained-neighbor-updates", Description = "The maximum number of consecutive neighbours that can be updated before skipping them. Set to a negative number to disable.", GroupName = "Performance:speed", GroupOrder = 10)]
			public int MaxChainedNeigbourUpdates = 1000000;

			/// <summary>
			/// In seconds; with the default, a stop that hasn't finished after 60 seconds leads to
			/// a forced kill.
			/// </summary>
			[WebSetting(Name = "Stop Timeout", Description = "How long to wait after attempting to stop the server before assuming it has stalled and forcefully killing it. Useful for misbehaving servers that don't shut down properly.", Unit = "seconds", GroupOrder = 10)]
			public int StopTimeout = 60;

			[NoWriteIfEmpty] public string AdvancedSleepManagementScript = "";
		}

		/// <summary>
		/// Gameplay options, each bound to a server property key through BoundSetting.
		/// </summary>
		[Serializable]
		[Description("Minecraft")]
		[SettingsGroupName("Gameplay and Difficulty:joystick")]
		public class GameSettings : SettingSectionStore
		{

			[WebSetting(Name = "Force Game Mode", Description = "Force users to use the default game mode when they connect regardless of their state when they left", BoundSetting = "force-gamemode", GroupOrder = 10)]
			public bool ForceGameMode = false;

			///// Gameplay Settings //
			[WebSetting(Name = "Hardcore Mode", Description = "Permanently ban players upon death.", BoundSetting = "hardcore", GroupOrder = 10)]
			public bool HardcoreMode = false;

			[WebSetting(Name = "Allow Flight", Description = "Whether or not to allow players to use fly-hacks in survival mode.", BoundSetting = "allow-flight", GroupOrder = 10)]
			public bool AllowFlight = false;


			[WebSetting(Name = "Allow Command Blocks", Description = "Whether or not command blocks are permitted in-game.", BoundSetting = "enable-command-block", GroupOrder = 10)]
			public bool AllowCommandBlocks = false;

			[WebSetting(Name = "Player idle timeout minutes", BoundSetting = "player-idle-timeout", Description = "How many minutes a player may stand idle/away before being kicked. (0 to disable)", BoundControlGroup = "afk,kick", Unit = "minutes", GroupOrder = 10)]
			public int TimeoutMins = 0;

			[WebSetting(Name = "Use Whitelist", Description = "Controls who can access the server.", BoundSetting = "white-list", GroupOrder = 10)]
			public bool Whitelist = false;
            /// <summary>
            /// Stored lowercased, so the default is "survival". This matches
            /// GameModeSelectionSource, which also lowercases the enum names.
            /// </summary>
            [StringSelectionSource(typeof(MCConfig), "GameModeSelectionSource")]
			[WebSetting(Name = "Game Mode", Description = "The default game mode for players on the server", BoundSetting = "gamemode", ControlType = "Combo", GroupOrder = 10)]
			public string GameMode = GameModes.Survival.ToString().ToLower();

			[WebSetting(Name = "Difficulty", Description = "How difficult the game is for players in survival mode", BoundSetting = "difficulty", GroupOrder = 10)]
			public Difficulty Difficulty = Difficulty.Easy;

			/// <summary>
			/// OpPermissionLevels has no member at 0, so default(OpPermissionLevels) names no
			/// level. Both permission fields therefore set an explicit initial member: StopServer
			/// (4) here and GameCommands (2) below.
			/// </summary>
			[WebSetting(Name = "Op permission level", Description = "What permissions 'opped' players have.", BoundSetting = "op-permission-level", GroupOrder = 10)]
			public OpPermissionLevels OpPermssions = OpPermissionLevels.StopServer;

			[WebSetting(Name = "Function permission level", Description = "What permissions functions have when executed by in-game actions", BoundSetting = "function-permission-level", GroupOrder = 10)]
			public OpPermissionLevels FuncPermissions = OpPermissionLevels.GameCommands;

			[WebSetting(Name = "Spawn Protection Radius", Description = "Spigot only - the radius around the spawn point that is protected.", BoundSetting = "spawn-protection", Unit = "blocks", GroupOrder = 10)]
			public int SpawnProtectionRadius = 16;

			[WebSetting(Name = "Allow Monsters", Description = "Whether or not monsters (such as zombies and skeletons) spawn in-game.", BoundSetting = "spawn-monsters", GroupOrder = 10)]
			public bool EnableMonsters = true;

			[WebSetting(Name = "Allow Animals", Description = "Whether or not friendly animals (such as cows and pigs) spawn in-game.", BoundSetting = "spawn-animals", GroupOrder = 10)]
			public bool EnableAnimals = true;

			[WebSetting(Name = "Allow NPCs", Description = "Whether or not friendly mobs (such as villagers) spawn in-game.", BoundSetting = "spawn-npcs", GroupOrder = 10)]
			public bool EnableNPCs = true;

			[WebSetting(Name = "Allow Player v.s. Player combat (PvP)", Description = "Control whether or not players may fight each other.", BoundSetting = "pvp", GroupOrder = 10)]
			public bool EnablePVPCombat = true;

			[WebSetting(Name = "Max tick time", Description = "The maximum number of milliseconds a single tick may take before the server watchdog stops the server.", BoundSetting = "max-tick-time", Unit = "ms", GroupOrder = 10)]
			public int MaxTickTime = 60000;

			[WebSetting(Name = "Max build height", Description = "The highest number of blocks above the ground that players may place blocks. (Removed in 1.17 and newer)", BoundSetting = "max-build-height", BoundControlGroup = "height", Unit = "blocks", GroupOrder = 10)]
			public int MaxBuildHeight = 256;
		}

		/// <summary>
		/// Optional sync of in-game weather and time to a real location, grouped under "External
		/// Services".
		/// </summary>
		[Description("External Services")]
		[SettingsGroupName("Weather Sync:partly_cloudy_day")]
		public class WeatherSyncSettings : SettingSectionStore
		{
			[WebSetting(Name = "Sync Weather", Description = "Whether or not to sync the weather to a real-world location. Updates hourly.", GroupOrder = 10)] public bool SyncWeather = false;
			[WebSetting(Name = "Sync Time", Description = "Whether or not to sync the game time to the real-world time. Requires that the day/night cycle is disabled in game-rules.", GroupOrder = 10)] public bool SyncTime = false;

			/// <summary>
			/// Shown with a Password control type so the key is masked on the settings page.
			/// Weather sync needs it.
			/// </summary>
			[WebSetting(Name = "Weather API Key", ControlType = "Password", Description = "API key for the weather service. Required for weather sync. See [openweathermap.org](https://openweathermap.org/) to obtain a key.", GroupOrder = 10)] public string OpenWeatherMapAPIKey = "";
			[WebSetting(Name = "Weather Location", Description = "The location to sync the weather to. Use a city name or a city name and country code (e.g. London, UK).", GroupOrder = 10)] public string WeatherLocation = "";
		}

		/// <summary>
		/// Explicit values 0 to 2; OnUserJoin (2) is the default used by
		/// LimitsSettings.SleepWakeMode.
		/// </summary>
		public enum SleepWakeModes { [EnumDisplayName(Name = "Don't wake automatically")] Never = 0, [EnumDisplayName(Name = "When the server is pinged")] OnPing = 1, [EnumDisplayName(Name = "When a user joins the server")] OnUserJoin = 2 }
		[Serializable]public enum Difficulty{ Peaceful = 0, Easy = 1, Normal = 2, Hard = 3}
		[Serializable]public enum GameModes{Survival = 0, Creative = 1, Adventure = 2, Spectator = 3}
		/// <summary>
		/// The member names, not the display names, are what WorldTypesSelectionSource lists. For
		/// example FLAT appears as "FLAT", and biomesoplenty keeps its lowercase spelling.
		/// </summary>
		[Serializable]public enum WorldTypes{[EnumDisplayName(Name = "Standard")] DEFAULT = 0, [EnumDisplayName(Name = "Flat")] FLAT = 1, [EnumDisplayName(Name = "Large Biomes")] LARGEBIOMES = 2, [EnumDisplayName(Name = "Amplified")] AMPLIFIED =3,[EnumDisplayName(Name = "Customized")] CUSTOMIZED=4, [EnumDisplayName(Name = "Biomes O' Plenty (Modded Only)")] biomesoplenty = 5 }
		[Serializable]public enum WhitelistModes {None = 0, [EnumDisplayName(Name = "Match any group")]AnyGroup = 1, [EnumDisplayName(Name = "Single group")] SingleGroup = 2, Lockdown = 3 }
		/// <summary>
		/// Members are lowercase and the enum is marked WriteAsString, unlike the other enums here.
		/// deflate (0) is the default for MinecraftSettings.Compression.
		/// </summary>
		[WriteAsString]public enum Compression {[EnumDisplayName(Name = "Deflate")] deflate = 0, [EnumDisplayName(Name = "LZ4")] lz4 = 1, [EnumDisplayName(Name = "None")] none = 2 }
		/// <summary>
		/// Each member has an explicit number, with gaps between families, so reordering members
		/// does not change their values. Paper_Spigot is shown as "Paper", and Snowflake (999) is
		/// the custom type.
		/// </summary>
		[Serializable] public enum ServerType { Official = 10, CraftBukkit = 20, Spigot = 30, [EnumDisplayName(Name = "Paper")]Paper_Spigot = 31, Purpur = 32, Fabric = 33, [EnumDisplayName(Name = "Cuberite (Experimental)")] Cuberite = 40, [EnumDisplayName(Name = "Minecraft Pocket/Windows 10 Edition (Experimental)",DisplayText = "Using Nukkit")] PocketEdition = 200, [EnumDisplayName(Name = "Bedrock (Official Pocket/Win10 Server) [Legacy]")] Bedrock = 210, Forge = 50, NeoForge = 51, [EnumDisplayName(Name = "SpongeVanilla")] Sponge = 60, [EnumDisplayName(Name = "KCauldron (Deprecated)")] KCauldron = 70, Cauldron = 80, [EnumDisplayName(Name = "MCPC+ (Deprecated)")] MCPC_Plus = 90, Tekkit = 100, [EnumDisplayName(Name = "Other legacy mod (Pre 1.7)")] GenericLegacy = 101, [EnumDisplayName(Name = "Tekkit Lite")] TekkitLite = 110, [EnumDisplayName(Name = "Feed The Beast (Legacy Source)")] FeedTheBeast = 120, [EnumDisplayName(Name = "Feed The Beast (New Source)")] FeedTheBestNew = 122, [EnumDisplayName(Name = "Project Rainbow")] ProjectRainbow = 130, [EnumDisplayName(Name = "BungeeCord (Runtime only)")] BungeeCord = 140, [EnumDisplayName(Name = "Velocity Proxy (Runtime only)")] VelocityProxy = 150, [EnumDisplayName(Name = "Custom (Additional configuration required)")]Snowflake = 999 }
		/// <summary>
		/// Numbered 1 to 4 to match the level shown in each display name, such as "3: Kick/ban/op
		/// players" for AdminPlayers.
		/// </summary>
		[Serializable] public enum OpPermissionLevels { [EnumDisplayName(Name="1: Bypass spawn protection")]BypassSpawn=1, [EnumDisplayName(Name="2: Change game settings")]GameCommands=2, [EnumDisplayName(Name = "3: Kick/ban/op players")]AdminPlayers = 3, [EnumDisplayName(Name = "4: Stop the server")]StopServer = 4 }
		/// <summary>
		/// No explicit numbers, so Stable through SpecificVersion are 0 to 3 in declaration order;
		/// inserting a member shifts the later values.
		/// </summary>
		[Serializable] public enum ReleaseStream { Stable, Beta, Development, [EnumDisplayName(Name="Specific Version")]SpecificVersion }

        #region Static Selection Sources
        /// <summary>
        /// Casts context to MCConfig, so any other context type throws InvalidCastException. Only
        /// the top level of ServerPath is scanned, and names containing "installer" in any case are
        /// dropped. For example, server.jar and forge-Installer.jar give ["[Autoselect]",
        /// "server.jar"]. A missing folder yields just ["[Autoselect]"], and errors during the scan
        /// are not caught here.
        /// </summary>
        public static List<string> JarSelectionSource(object context, IApplicationWrapper app) {
			var c = (MCConfig)context;

			var ret = new List<string>() { "[Autoselect]" };

			if (Directory.Exists(c.Minecraft.ServerPath)) {
				ret.AddRange(new DirectoryInfo(c.Minecraft.ServerPath).EnumerateFiles("*.jar").Where(f => !f.Name.Contains("installer", StringComparison.OrdinalIgnoreCase)).Select(f => f.Name));
			}
			return ret;
		}

		/// <summary>
		/// Only the app cast and ModpacksCache are null-checked; Module and updates are read
		/// directly. Entries not yet Populated are skipped. ToDictionary throws if two keys produce
		/// the same string.
		/// </summary>
		public static IDictionary<string, string> NewFTBModpackSelectionSource(object context, IApplicationWrapper app) {
            return (app as MinecraftApp)?.Module.updates.ModpacksCache?.Where(kvp => kvp.Value.Populated).ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.Name) ?? new Dictionary<string, string>();
		}

		/// <summary>
		/// Turns each legacy FTB modpack entry into its ToString form. The result is empty when the
		/// app isn't a MinecraftApp or the list is null.
		/// </summary>
		public static List<string> FTBModpackSelectionSource(object context, IApplicationWrapper app) {
            return (app as MinecraftApp)?.Module.updates.FTBModPacks?.Select(m => m.ToString()).ToList() ?? new List<string>();
		}

		/// <summary>
		/// Reads the versions collection of the cached version info. Only MinecraftVersionInfo
		/// itself is null-checked, not its versions member.
		/// </summary>
		public static List<string> MCVanillaVersionSelectionSource(object context, IApplicationWrapper app) {
            return (app as MinecraftApp)?.Module.updates.MinecraftVersionInfo?.versions.Select(v => v.ToString()).ToList() ?? new List<string>();
		}

		/// <summary>
		/// Uses the values of the number collection, not its keys, as the displayed Forge versions.
		/// </summary>
		public static List<string> ForgeVersionSelectionSource(object context, IApplicationWrapper app) {
            return (app as MinecraftApp)?.Module.updates.ForgeVersionInfo?.number.Select(kvp => kvp.Value.ToString()).ToList() ?? new List<string>();
        }

        /// <summary>
        /// Same shape as the Forge source, reading the values of NeoForgeVersionInfo.number.
        /// </summary>
        public static List<string> NeoForgeVersionSelectionSource(object context, IApplicationWrapper app)
        {
            return (app as MinecraftApp)?.Module.updates.NeoForgeVersionInfo?.number.Select(kvp => kvp.Value.ToString()).ToList() ?? new List<string>();
        }

        /// <summary>
        /// Returns the cached list object itself, falling back to a new empty list when it or the
        /// app is unavailable. Paper, Purpur and the Fabric sources below follow the same pattern.
        /// </summary>
        public static List<string> SpigotVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.SpigotVersions ?? new List<string>();
		}

		/// <summary>
		/// Walks Versioning.Versions.Version. Only SpongeVersionInfo is null-checked, so the nested
		/// members must be present once it is loaded.
		/// </summary>
		public static List<string> SpongeVersionSelectionSource(object context, IApplicationWrapper app) {
            return (app as MinecraftApp)?.Module.updates.SpongeVersionInfo?.Versioning.Versions.Version ?? new List<string>();
        }

		public static List<string> PaperVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.PaperVersions ?? new List<string>();
		}

		public static List<string> PurpurVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.PurpurVersions ?? new List<string>();
		}

		public static List<string> FabricMCVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.FabricMCVersions ?? new List<string>();
		}

		public static List<string> FabricLoaderVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.FabricLoaderVersions ?? new List<string>();
		}

		public static List<string> FabricInstallerVersionSelectionSource(object context, IApplicationWrapper app) {
			return (app as MinecraftApp)?.Module.updates.FabricInstallerVersions ?? new List<string>();
		}


		/// <summary>
		/// Lists subfolders of ServerPath that directly contain a file named exactly "level.dat",
		/// an ordinal case-sensitive match. For example, folders "world" (with level.dat) and
		/// "logs" give ["world"]. Unlike the jar scan, failures are logged and do not propagate,
		/// and no "[Autoselect]" entry is added.
		/// </summary>
		public static List<string> WorldSelectionSource(object context, IApplicationWrapper app) {
			var c = (MCConfig)context;
			var worlds = new List<string>();
			if (Directory.Exists(c.Minecraft.ServerPath)) {
				try {
					var di = new DirectoryInfo(c.Minecraft.ServerPath);
					worlds.AddRange(di.EnumerateDirectories().Where(d => d.EnumerateFiles().Any(f => f.Name == "level.dat")).Select(d => d.Name));
				} catch(Exception ex){
					Utilities.DefaultLogger.Error("Unable to update selection source for Minecraft world list.");
                    Utilities.DefaultLogger.WriteException(ex);
				}
			}

			return worlds;
		}

        /// <summary>
        /// Returns the declared member names, such as "DEFAULT" and "FLAT", not their display
        /// names; this matches the form of MinecraftSettings.WorldType's default.
        /// </summary>
        public static IEnumerable<string> WorldTypesSelectionSource(object context, IApplicationWrapper app) => Enum.GetNames(typeof(WorldTypes));

        /// <summary>
        /// Lowercases each GameModes name with the invariant culture, giving "survival",
        /// "creative", "adventure" and "spectator", the same form GameSettings.GameMode stores.
        /// </summary>
        public static IEnumerable<string> GameModeSelectionSource(object context, IApplicationWrapper app) =>
		    Enum.GetNames(typeof(GameModes)).Select(n => n.ToLowerInvariant());

		#endregion

	}
}
