/*
 * Exposes the Minecraft module's web API in two groups. The first browses the SpiGet plugin
 * repository and installs, updates or removes plugins through the shared PluginManager. The second
 * manages the server's whitelist.json and ops.json lists, player actions and head images taken
 * from Mojang skins. Plugin installs return a RunningTask at once while a separate async method
 * downloads, checks and unpacks the file and then ends that task. The whitelist and OP lists are
 * cached in fields and re-read only when their file is newer than the last load. Edits go to the
 * running server as console commands, or straight to the JSON file when the server is not ready.
 */
using Ionic.Zip;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MinecraftModule
{
    using Newtonsoft.Json;

    [DisplayName("Minecraft")]
    public class WebMethods : WebMethodsBase
    {
        #region BukGet
        /// <summary>
        /// Fixed JSON body returned by every repository call that throws, so callers always get
        /// parseable JSON instead of an exception.
        /// </summary>
        private const string bukgetErrorJSON = "{\"error\": \"Service Unavailable\"}";
        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public static JSONRawResponse BukGetCategories()
        {
            try
            {
                // Passes SpiGet's category list through unparsed; any network or HTTP failure
                // falls through to the error JSON.
                return new JSONRawResponse(PluginManager.GetSpiGetWebclient().DownloadString("http://api.spiget.org/v2/" + "categories"));
            }
            catch {
                return new JSONRawResponse(bukgetErrorJSON);
            }
        }


        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public static JSONRawResponse BukGetPopularPlugins()
        {
            try
            {
                WebClient webClient = PluginManager.GetSpiGetWebclient();
                // Asks for the first 30 resources, ordered by download count from highest to
                // lowest (the leading '-' on the sort field).
                string url = "http://api.spiget.org/v2/" + "resources?size=30&sort=-downloads";
                return new JSONRawResponse(webClient.DownloadString(url));
            }
            catch
            {
                return new JSONRawResponse(bukgetErrorJSON);
            }
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public static JSONRawResponse BukGetPluginsForCategory(string CategoryId, int PageNumber, int PageSize)
        {
            try
            {

                WebClient webClient = PluginManager.GetSpiGetWebclient();
                // For CategoryId "4", PageNumber 2 and PageSize 10 this yields
                // ".../categories/4/resources?page=2&size=10"; the values are inserted as given.
                string url = string.Format("{0}categories/{1}/resources?page={2}&size={3}", "http://api.spiget.org/v2/", CategoryId, PageNumber, PageSize);
                return new JSONRawResponse(webClient.DownloadString(url));
            }
            catch
            {
                return new JSONRawResponse(bukgetErrorJSON);
            }
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public static JSONRawResponse BukGetPluginInfo(int PluginId)
        {
            try
            {
                return new JSONRawResponse(PluginManager.GetSpiGetWebclient().DownloadString(string.Format("{0}resources/{1}", "http://api.spiget.org/v2/", PluginId)));
            }
            catch
            {
                return new JSONRawResponse(bukgetErrorJSON);
            }
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public JSONRawResponse BukGetInstalledPlugins()
        {

            // Serialises the manager's current installed-plugin collection as it is held in
            // memory, with no call to SpiGet.
            return new JSONRawResponse(JsonConvert.SerializeObject(pluginMgr.InstalledPlugins));
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.DeletePlugins)]
        public void BukGetRemovePlugin(int PluginId)
        {
            // Rediscovery runs after removal so the manager's view of the plugin folder matches
            // the files left on disk.
            pluginMgr.RemovePlugin(PluginId);
            pluginMgr.DiscoverPlugins();
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.InstallOrUpdatePlugins)]
        public async Task<RunningTask> BukGetInstallUpdatePlugin(int pluginId)
        {
            // Any existing copy is removed first, and the returned flag picks the wording: a true
            // result means a copy was present, so the task is labelled as an update.
            bool isUpdate = pluginMgr.RemovePlugin(pluginId);
            string verb = isUpdate ? "Updating" : "Downloading";

            // Plugin metadata is fetched before the task exists, so a failure here surfaces to the
            // caller and no task is created.
            PluginManager.PluginEntry plugin = await PluginManager.GetPluginInfo(pluginId);

            RunningTask task = taskMgr.CreateTask("Downloading Plugin", verb + " the plugin '" + plugin.name + "'", false, true, false, null, false, false);
            log.Activity(task.Description);

            // Not awaited: the download runs on its own and reports through the task, which goes
            // back to the caller straight away.
            EnqueuePluginDownload(task, plugin);
            return task;
        }

        /// <summary>
        /// Name prefixes of documentation files that many plugin zips share;
        /// ExtractDownloadedPlugin puts the plugin id in front of these so archives from different
        /// plugins do not overwrite each other's copies.
        /// </summary>
        readonly string[] CommonFilenames = {
            "CHANGELOG",
            "README",
            "LICENCE",
            "LICENSE"
        };

        /// <summary>
        /// Chooses between two install paths by the resource's file type: zips are fetched to a
        /// temp file, checked and unpacked into the plugin folder, while anything else is saved
        /// straight to a proposed plugin filename. Each path checks for a missing or empty download
        /// and ends the task as failed in those cases.
        /// </summary>
        async void EnqueuePluginDownload(RunningTask PluginInstallTask, PluginManager.PluginEntry plugin)
        {
            if(plugin.file.type.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                // A random name in the system temp folder keeps parallel installs from sharing one
                // download file.
                string zipDownloadPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                if(await Utilities.DownloadFileWithProgressAsync(plugin.DownloadURL, zipDownloadPath, PluginInstallTask, false, "CaldaNix/AMP-Minecraft"))
                {
                        if(platform.OS == SupportedOS.Windows)
                            File.SetAttributes(zipDownloadPath, FileAttributes.Temporary);

                    FileInfo info = new FileInfo(zipDownloadPath);
                    if(!info.Exists)
                    {
                        PluginInstallTask.End(TaskState.Failed, "File doesn't exist after download: "+zipDownloadPath);
                        return;
                    }
                    
                    // A zero-length response means SpiGet had nothing to serve, so the empty file
                    // is removed and the task fails with a hint to upload by hand.
                    if(info.Length == 0)
                    {
                        info.Delete();
                        PluginInstallTask.End(TaskState.Failed, "This plugin is not availble on SpiGet at this time, and should be manually uploaded via the file manager.\n\nDetails: SpiGet service returned a file with a length of 0.");
                        return;
                    }

                    string firstLine;
                    using(var reader = info.OpenText())
                    {
                        // Only the first line is read, which is enough to tell an HTML page from a
                        // zip archive.
                        firstLine = reader.ReadLine().Trim();
                    }

                    // A zip downloaded correctly never begins with this text, so a match means an
                    // HTML page came back in place of the archive.
                    if(firstLine == "<!DOCTYPE HTML>")
                    {
                        info.Delete();
                        PluginInstallTask.End(TaskState.Failed, "This plugin is not availble on SpiGet at this time, and should be manually uploaded via the file manager.\n\nDetails:SpiGet service returned a CloudFlare Anti-DDoS page instead of an actual plugin.");
                        return;
                    }

                    try
                    {
                        // The plugin is recorded as installed only after extraction succeeds, and
                        // the temp zip is deleted only on success.
                        ExtractDownloadedPlugin(plugin, zipDownloadPath);
                        pluginMgr.AddInstalledPlugin(plugin);
                        File.Delete(zipDownloadPath);
                        PluginInstallTask.End(TaskState.Completed, "");
                    }
                    catch(ZipException ze)
                    {
                        log.Error($"Failed to install plugin {plugin.id} - {ze.Message}");
                        PluginInstallTask.End(TaskState.Failed, "This plugin is a zip file, but the downloaded zip was not readable.");
                    }
                    catch(Exception ex)
                    {
                        log.Error($"Failed to install plugin {plugin.id} - {ex.Message}");
                        PluginInstallTask.End(TaskState.Failed, ex.Message);
                    }
                }
            }
            else
            {
                // Strips every character outside the pattern's class, ignoring case; for example
                // "World Edit!" becomes "WorldEdit". The result is the base name passed on to
                // ProposePluginFilename.
                string actualName = Regex.Replace(plugin.name, "[^a-z\\d-_]", "", RegexOptions.IgnoreCase);
                string jarDownloadPath = pluginMgr.ProposePluginFilename(plugin, actualName, false);
                
                await Utilities.DownloadFileWithProgressAsync(plugin.DownloadURL, jarDownloadPath, PluginInstallTask, true, "CaldaNix/AMP_DLM");
                
                // The download call's result is not checked, so the file's presence is what
                // decides success here.
                if(!File.Exists(jarDownloadPath))
                {
                    PluginInstallTask.End(TaskState.Failed, "Download from SpiGet failed.");
                    return;
                }

                if(new FileInfo(jarDownloadPath).Length == 0)
                {
                    File.Delete(jarDownloadPath);
                    PluginInstallTask.End(TaskState.Failed, "This plugin is not availble on SpiGet at this time, and should be manually uploaded via the file manager.\n\nDetails: SpiGet service returned a file with a length of 0.");
                    return;
                }

                // Instead of recording the plugin itself, this path relies on rediscovery to pick
                // up the new jar from the plugin folder.
                pluginMgr.DiscoverPlugins();
            }
        }

        /// <summary>
        /// Writes each non-directory entry of the zip under the manager's plugin base path. Jars
        /// are renamed through ProposePluginFilename and common documentation files get the plugin
        /// id as a prefix; every other entry keeps its archive path. If the archive holds several
        /// jars, PluginFilename ends up naming the last one extracted.
        /// </summary>
        void ExtractDownloadedPlugin(PluginManager.PluginEntry plugin, string zipFilename)
        {
            using(ZipFile zipFile = new ZipFile(zipFilename))
            {
                string extractPath = pluginMgr.PluginBasePath;

                foreach(ZipEntry entry in zipFile.Entries.Where(en => !en.IsDirectory))
                {
                    string outputFilename = entry.FileName;
                    if(entry.FileName.EndsWith(".jar", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Drops the 4-character ".jar" suffix, so "WorldEdit.jar" becomes
                        // "WorldEdit" before a final name is proposed.
                        string pluginName = entry.FileName.Substring(0, entry.FileName.Length - 4);
                        outputFilename = pluginMgr.ProposePluginFilename(plugin, pluginName, true);
                        plugin.PluginFilename = outputFilename;
                    }
                    if(CommonFilenames.Any(f => entry.FileName.StartsWith(f, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // For plugin id 123, "README.md" is written as "123_README.md".
                        outputFilename = $"{plugin.id}_{entry.FileName}";
                    }

                    // The combined path is normalised so that ".." segments are resolved before
                    // the containment check.
                    string outputPath = Path.GetFullPath(Path.Combine(extractPath, outputFilename));
                    // Entries whose resolved path falls outside the plugin folder, such as
                    // "../x.jar", are skipped rather than written. The appended separator also
                    // rejects sibling folders whose names merely begin with the base folder's
                    // name.
                    if(!outputPath.StartsWith(Path.GetFullPath(extractPath) + Path.DirectorySeparatorChar))
                        continue;

                    // Nested entries such as "lib/a.dat" need their sub-folders created before the
                    // file can be opened.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

                    // FileMode.Create replaces any existing file of the same name.
                    using(FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        entry.Extract(fs);
                }
            }
        }

        [JSONMethod]
        [RequiresPermissions(PluginManagementPermissions.BrowsePluginRepository)]
        public static JSONRawResponse BukGetSearch(string Query, int PageNumber, int PageSize)
        {
            try
            {
                // Splits at the first colon only: "name: world edit" gives filter "name" and args
                // "world edit", while "world edit" with no colon is used whole as the search text.
                string[] queryArgs = Query.Split(new char[] { ':' }, 2);
                string filter = "name";
                string args = "";
                if (queryArgs.Length > 1)
                {
                    filter = queryArgs[0].ToLowerInvariant().Trim();
                    args = queryArgs[1].Trim();
                }
                else
                    args = Query;

                if (filter == "author")
                    filter = "authors";

                // Only the search text, page and size go into the request URL.
                string url = string.Format("{0}search/resources/{1}?page={2}&size={3}", "http://api.spiget.org/v2/", args, PageNumber, PageSize);
                WebClient webClient = PluginManager.GetSpiGetWebclient();
                return new JSONRawResponse(webClient.DownloadString(url));
            }
            catch
            {
                return new JSONRawResponse(bukgetErrorJSON);
            }
        }
        #endregion

        #region User List Stuff

        /// <summary>
        /// Makes sure every whitelisted and OP player has a head image in the Skins folder. Images
        /// older than a day are deleted. Players whose image is still fresh are flagged, and every
        /// unflagged player gets a new image fetched. The lists are loaded only when never loaded
        /// before, not refreshed.
        /// </summary>
        public async void LoadSkins()
        {
            if (WhitelistData == null)
                LoadWhitelist();
            if (OPData == null)
                LoadOPs();

            string dir = Path.Combine(new[] {Environment.CurrentDirectory, "Plugins", "MinecraftModule", "WebRoot", "Skins"});
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Steve.png is the shared fallback image and is never expired or matched to a player.
            var files = new DirectoryInfo(dir).GetFiles().Where(f => f.Name != "Steve.png");

            foreach (var png in files)
            {
                // The cut-off is one day before now; an image last written 30 hours ago is
                // deleted, one written 2 hours ago is kept.
                var time = DateTime.UtcNow.AddDays(-1);

                //check if file is expired
                if (png.LastWriteTimeUtc <= time)
                {
                    try
                    {
                        // Deletion errors, for example a file in use, are ignored and the loop
                        // continues.
                        png.Delete();
                    }
                    catch
                    {
                       
                    }
                }
                else // flag so we dont need to reload again
                {
                    // Image files are named by UUID, so the name without ".png" is compared with
                    // each entry's uuid.
                    WhitelistEntry wle = WhitelistData.Where((usr) => usr.uuid == Path.GetFileNameWithoutExtension(png.Name)).FirstOrDefault();
                    if (wle != null)
                        wle.hasSkin = true;
                    OPEntry ope = OPData.Where((usr) => usr.uuid == Path.GetFileNameWithoutExtension(png.Name)).FirstOrDefault();
                    if (ope != null)
                        ope.hasSkin = true;
                }
            }

            foreach (OPEntry ope in OPData.Where((w) => !w.hasSkin))
            {
                // The flag is set before the fetch, so the entry counts as handled even if
                // SaveSkin writes nothing.
                ope.hasSkin = true;
                await SaveSkin(ope.uuid);
            }

            foreach (WhitelistEntry wle in WhitelistData.Where((w) => !w.hasSkin))
            {
                wle.hasSkin = true;
                await SaveSkin(wle.uuid);
            }
        }

        /// <summary>
        /// Writes the head image for a UUID to Skins/&lt;uuid&gt;.png only if no file exists yet.
        /// Invalid UUIDs are ignored, and write errors are swallowed.
        /// </summary>
        internal async Task SaveSkin(string UUID)
        {
            if (!IsUUIDValid(UUID))
                return;

            string dir = Path.Combine(new[] {Environment.CurrentDirectory, "Plugins", "MinecraftModule", "WebRoot", "Skins"});
            string location = Path.Combine(dir, UUID + ".png");
            if (!File.Exists(location))
            {
                // GetSkin never throws to here; on any problem it returns the Steve image, which
                // then gets saved under this UUID.
                byte[] skinBytes = GetSkin(UUID);

                try
                {
                    using (FileStream fs = new FileStream(location, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        await fs.WriteAsync(skinBytes, 0, skinBytes.Length);
                    }
                }
                catch
                {
                   
                }
            }
        }

        /// <summary>
        /// Per-UUID cache of decoded texture data from the session server. Nothing in this class
        /// removes entries, so each UUID is looked up remotely at most once per instance.
        /// </summary>
        private readonly Dictionary<string, TexturesResponse> UUIDToTexture = new Dictionary<string, TexturesResponse>();
        /// <summary>
        /// Per-UUID cache of finished 64×64 PNG head images. Fallback Steve results are not stored
        /// here, so those UUIDs are retried on a later call.
        /// </summary>
        private readonly Dictionary<string, byte[]> UUIDToSkin = new Dictionary<string, byte[]>();

        /// <summary>
        /// Reads the fallback image from disk on every access; nothing here caches it.
        /// </summary>
        private static byte[] Steve => File.ReadAllBytes(Path.Combine(new[] {Environment.CurrentDirectory, "Plugins", "MinecraftModule", "WebRoot", "Skins", "Steve.png"}));

        /// <summary>
        /// Accepts any form Guid.TryParse takes, such as 32 hex digits with or without the usual
        /// dashes.
        /// </summary>
        private bool IsUUIDValid(string UUID) => Guid.TryParse(UUID, out Guid _);


        /// <summary>
        /// Returns PNG bytes for a player's head. It first checks the image cache, then the texture
        /// cache, and otherwise fetches the profile from Mojang's session server and decodes its
        /// base64 "textures" property. Any failure along the way gives the Steve fallback.
        /// </summary>
        internal byte[] GetSkin(string UUID)
        {
            if (!IsUUIDValid(UUID))
                return Steve;

            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (UUIDToSkin.ContainsKey(UUID))
                        return UUIDToSkin[UUID];


                    if (!UUIDToTexture.ContainsKey(UUID))
                    {
                        string url = "https://sessionserver.mojang.com/session/minecraft/profile/" + UUID;
                        string json = wc.DownloadString(url);
                        Session session = JsonConvert.DeserializeObject<Session>(json);
                        if (session == null)
                            return Steve;

                        // The "textures" property value is base64-encoded JSON. If the property is
                        // missing, FirstOrDefault gives null and the resulting exception leads to
                        // the Steve fallback.
                        byte[] data = Convert.FromBase64String(session.properties.Where((x) => x.name == "textures").FirstOrDefault().value);
                        TexturesResponse texturesRes = JsonConvert.DeserializeObject<TexturesResponse>(System.Text.Encoding.UTF8.GetString(data));
                        UUIDToTexture.Add(UUID, texturesRes);
                    }

                    TexturesResponse textures = UUIDToTexture[UUID];
                    // Profiles without a skin URL get Steve. Their texture data stays cached, so
                    // the session server is not asked again for that UUID.
                    if (textures == null || textures.textures?.Skin?.url == null)
                        return Steve;

                    var skin = System.Drawing.Image.FromStream(new MemoryStream(wc.DownloadData(textures.textures.Skin.url)));

                    var cropped = new System.Drawing.Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var g = System.Drawing.Graphics.FromImage(cropped);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    // Takes the 8×8 square at (8,8), which in the skin layout is the front of the
                    // head, and scales it 8 times to fill 64×64. Nearest-neighbour sampling with
                    // half-pixel offset keeps the pixels sharp and aligned.
                    g.DrawImage(skin, new System.Drawing.Rectangle(0, 0, 64, 64), new System.Drawing.Rectangle(8, 8, 8, 8), System.Drawing.GraphicsUnit.Pixel);
                    g.Save();

                    using (var stream = new MemoryStream())
                    {
                        cropped.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        byte[] bytes = stream.ToArray();
                        UUIDToSkin.Add(UUID, bytes);
                        return bytes;
                    }
                }
            }
            catch
            {
                return Steve;
            }
        }

        [JSONMethod("Get a skin as a base64 string")]
        public string GetHeadByUUID(string id)
        {
            byte[] bytes;
            if (IsUUIDValid(id))
            {
                string dir = Path.Combine(new[] {Environment.CurrentDirectory, "Plugins", "MinecraftModule", "WebRoot", "Skins"});
                string skinLocation = Path.Combine(dir, id + ".png");
                // A saved file is preferred, so an image already on disk is served without any
                // remote lookup.
                bytes = File.Exists(skinLocation) ? File.ReadAllBytes(skinLocation) : GetSkin(id);
            }
            else
                bytes = Steve;

            // Returns the bytes as a data URI string that can be used directly as an image source.
            return "data:image/gif;base64," + Convert.ToBase64String(bytes);
        }

#pragma warning disable CS0169
#pragma warning disable CS0649
#pragma warning disable IDE1006
        public class Skin
        {
            public string url { get; set; }
        }
        public class Textures
        {
            /// <summary>
            /// The Mojang texture JSON uses the upper-case key "SKIN", so the property is mapped to
            /// that name explicitly.
            /// </summary>
            [JsonProperty("SKIN")]
            public Skin Skin { get; set; }
        }
        public class TexturesResponse
        {
            public long timestamp { get; set; }
            public string profileId { get; set; }
            public string profileName { get; set; }
            public Textures textures { get; set; }
        }
        public class Property
        {
            public string name { get; set; }
            public string value { get; set; }
        }
        public class Session
        {
            public string id { get; set; }
            public string name { get; set; }
            public List<Property> properties { get; set; }
        }
        public class OPEntry
        {
            public string name { get; set; }
            public string uuid { get; set; }
            public int level { get; set; }

            /// <summary>
            /// Runtime-only flag used by LoadSkins; JsonIgnore keeps it out of ops.json when the
            /// list is saved.
            /// </summary>
            [JsonIgnore]
            public bool hasSkin { get; set; }
        }
        public class WhitelistEntry
        {
            public string name { get; set; }
            public string uuid { get; set; }

            /// <summary>
            /// Runtime-only flag; JsonIgnore keeps it out of whitelist.json on save.
            /// </summary>
            [JsonIgnore]
            public bool hasSkin { get; set; }
        }
        public class ProfileLookupResponse
        {
            public string name { get; set; }
            public string id { get; set; }
        }
        private readonly PluginManager pluginMgr;
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly MinecraftApp app;
        private readonly IPlatformInfo platform;
        private readonly MCConfig settings;
        /// <summary>
        /// In-memory copies of the server's access lists. They are null until first loaded and are
        /// the lists that Add/Remove edit and Save writes out.
        /// </summary>
        private List<WhitelistEntry> WhitelistData;
        private List<OPEntry> OPData;
        /// <summary>
        /// Times of the last load, compared with each file's write time to decide whether a reload
        /// is needed.
        /// </summary>
        private DateTime WhitelistLastLoad;
        private DateTime OPListLastLoad;


        #endregion User List Stuff 

#pragma warning restore IDE1006

        /// <summary>
        /// Permission names checked by the RequiresPermissions attributes on the player-action and
        /// access-list methods.
        /// </summary>
        public enum InGameActionsPermissions
        {
            BanPlayer,
            KickPlayers,
            KillPlayers,
            ClearInventory,
            WhitelistPlayer,
            RemoveFromWhitelist,
            OpPlayer,
            DeOpPlayer,
            ViewAccessLists
        }

        /// <summary>
        /// Permission names guarding the repository, install and delete methods above.
        /// </summary>
        public enum PluginManagementPermissions
        {
            BrowsePluginRepository,
            InstallOrUpdatePlugins,
            DeletePlugins
        }

        public WebMethods(PluginManager plugins, IRunningTasksManager taskMgr, ILogger log, MinecraftApp app, IPlatformInfo platform, MCConfig settings)
        {
            pluginMgr = plugins;
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
            this.platform = platform;
            this.settings = settings;
        }

        public ActionResult InstallModpack(string FilePath)
        {
            // FilePath is taken relative to the server folder.
            string location = Path.Combine(settings.Minecraft.ServerPath, FilePath);
            using ZipFile file = new ZipFile(location);
            // The archive must contain an explicit "mods/" directory entry at its root; otherwise
            // nothing is extracted.
            ZipEntry modsDir = file.Entries.FirstOrDefault((e) => e.IsDirectory && e.FileName == "mods/");
            if (modsDir == null)
                return ActionResult.FailureReason("The modpack has no mods folder.");
            // Unpacks the whole archive into the server folder, replacing existing files without
            // asking.
            file.ExtractAll(settings.Minecraft.ServerPath, ExtractExistingFileAction.OverwriteSilently);
            return ActionResult.Success;
        }

        [JSONMethod]
        public string GetFailureReason() => app.KnownFailureReason;

        [JSONMethod]
        public bool AcceptEULA() => app.AcceptEULA();

        [JSONMethod]
        [UserAction("Ban player")]
        [RequiresPermissions(InGameActionsPermissions.BanPlayer)]
        public void BanUserByID(string ID)
        {
            // Players are matched by Id among currently known users. An unknown Id does nothing,
            // and the command uses the player's name.
            SimpleUser user = app.Users.Where((u) => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine($"ban {user.Name}");
        }

        [JSONMethod]
        [UserAction("Kick player")]
        [RequiresPermissions(InGameActionsPermissions.KickPlayers)]
        public void KickUserByID(string ID)
        {
            SimpleUser user = app.Users.Where((u) => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine($"kick {user.Name}");
        }

        [JSONMethod]
        [UserAction("Clear Inventory")]
        [RequiresPermissions(InGameActionsPermissions.ClearInventory)]
        public void ClearInventoryByID(string ID)
        {
            SimpleUser user = app.Users.Where((u) => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine($"clear {user.Name}");
        }

        [JSONMethod]
        [UserAction("Kill")]
        [RequiresPermissions(InGameActionsPermissions.KillPlayers)]
        public void KillByID(string ID)
        {
            SimpleUser user = app.Users.Where((u) => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.KillPlayer(user);
        }

        [JSONMethod("Strike a player with lightning")]
        [UserAction("Smite")]
        [RequiresPermissions(InGameActionsPermissions.KillPlayers)]
        public void SmiteByID(string ID)
        {
            SimpleUser user = app.Users.Where((u) => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.SmitePlayer(user);
        }

        /// <summary>
        /// Reloads whitelist.json only when the list is still null or the file was written after
        /// the last load. For a missing file the reported write time is a fixed early value, so a
        /// list already loaded is kept.
        /// </summary>
        public void LoadWhitelist()
        {
            var wlLocation = Path.Combine(app.Module.settings.Minecraft.ServerPath, "whitelist.json");
            if (WhitelistData != null && WhitelistLastLoad > new FileInfo(wlLocation).LastWriteTimeUtc)
                return;
            // The load time is recorded before reading, so a failed read still counts as a load
            // and leaves an empty list until the file changes.
            WhitelistLastLoad = DateTime.UtcNow;

            WhitelistData = new List<WhitelistEntry>();
            if(File.Exists(wlLocation))
            {
                try
                {
                        string whitelist = File.ReadAllText(wlLocation);
                        // A file containing JSON null gives an empty list rather than a null
                        // field.
                        WhitelistData = JsonConvert.DeserializeObject<List<WhitelistEntry>>(whitelist) ?? new List<WhitelistEntry>();
                }
                catch(Exception ex)
                {
                    log.Error($"Failed to read whitelist data: {ex}");
                }
            }
        }

        /// <summary>
        /// Overwrites whitelist.json with the in-memory list. hasSkin is not written because of
        /// JsonIgnore.
        /// </summary>
        public void SaveWhitelist()
        {
            var wlLocation = Path.Combine(app.Module.settings.Minecraft.ServerPath, "whitelist.json");
            string text = JsonConvert.SerializeObject(WhitelistData);
            File.WriteAllText(wlLocation, text);
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.ViewAccessLists)]
        public UserAccessData GetOPWhitelist()
        {
            // Both lists are refreshed first, so changes the server made to its files are
            // included.
            LoadWhitelist();
            LoadOPs();
            return new UserAccessData()
            {
                Whitelist = WhitelistData,
                OPList = OPData
            };
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.ViewAccessLists)]
        public IEnumerable<WhitelistEntry> GetWhitelist()
        {
            LoadWhitelist();
            return WhitelistData;
        }

        public class UserAccessData
        {
            public List<WhitelistEntry> Whitelist;
            public List<OPEntry> OPList;
        }

        /// <summary>
        /// Same reload rule as LoadWhitelist, applied to ops.json; a read failure is logged and
        /// leaves an empty list.
        /// </summary>
        public void LoadOPs()
        {
            var opLocation = Path.Combine(app.Module.settings.Minecraft.ServerPath, "ops.json");
            if (OPData != null && OPListLastLoad > new FileInfo(opLocation).LastWriteTimeUtc)
                return;
            OPListLastLoad = DateTime.UtcNow;

            OPData = new List<OPEntry>();
            try
            {
                if (File.Exists(opLocation))
                {
                    string ops = File.ReadAllText(opLocation);
                    OPData = JsonConvert.DeserializeObject<List<OPEntry>>(ops) ?? new List<OPEntry>();
                }
            }
            catch (Exception ex)
            {
                log.Error($"Failed to read ops list: {ex}");
            }
        }

        public void SaveOPs()
        {
            var opLocation = Path.Combine(app.Module.settings.Minecraft.ServerPath, "ops.json");
            string text = JsonConvert.SerializeObject(OPData);
            File.WriteAllText(opLocation, text);
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.ViewAccessLists)]
        public IEnumerable<OPEntry> LoadOPList()
        {
            LoadOPs();
            return OPData;
        }

        /// <summary>
        /// Asks Mojang's profile API for a name. Any error, such as an unknown name or a network
        /// fault, returns null.
        /// </summary>
        private ProfileLookupResponse LookupFromMojang(string UserOrUUID)
        {
            string url = "https://api.mojang.com/users/profiles/minecraft/" + UserOrUUID;
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    return JsonConvert.DeserializeObject<ProfileLookupResponse>(webClient.DownloadString(url));
                }
                catch
                {
                    return null;
                }
            }
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.OpPlayer)]
        public async Task<ActionResult> AddOPEntry(string UserOrUUID)
        {
            // Called for its side effect of refreshing OPData from ops.json.
            LoadOPList();
            // An online or known player matching either Id or Name is used directly, which avoids
            // a remote lookup.
            SimpleUser user = app.Users.Where((u) => u.Id == UserOrUUID || u.Name == UserOrUUID).FirstOrDefault();

            OPEntry obj;
            if (user == null)
            {
                var data = LookupFromMojang(UserOrUUID);
                if (data == null)
                    return ActionResult.FailureReason("Unable to get user information for OP addition");

                obj = new OPEntry { name = data.name, uuid = data.id };
            }
            else
                obj = new OPEntry { name = user.Name, uuid = user.Id };

            // The entry is added to the in-memory list before the server or file is updated.
            OPData.Add(obj);
            await SaveSkin(obj.uuid);

            // A ready server is told with "op", and its own file change is picked up by the next
            // load. Otherwise ops.json is rewritten directly from the in-memory list.
            if(app.State == ApplicationState.Ready)
                app.WriteLine($"op {obj.name}");
            else
                SaveOPs();

            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.DeOpPlayer)]
        public void RemoveOPEntry(string UserOrUUID)
        {
            // The cached list is searched without reloading it. When no entry matches, user is
            // null and Contains is false, so nothing happens.
            var user = OPData.Where((u) => u.uuid == UserOrUUID || u.name == UserOrUUID).FirstOrDefault();
            if (OPData.Contains(user))
            {
                OPData.Remove(user);

                if(app.State == ApplicationState.Ready)
                    app.WriteLine($"deop {user.name}");
                else
                    SaveOPs();
            }
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.WhitelistPlayer)]
        public async Task<ActionResult> AddToWhitelist(string UserOrUUID)
        {
            // Refreshes WhitelistData from whitelist.json before adding to it.
            LoadWhitelist();
            SimpleUser user = app.Users.Where((u) => u.Id == UserOrUUID || u.Name == UserOrUUID).FirstOrDefault();
            WhitelistEntry obj;
            if (user == null)
            {
                var data = LookupFromMojang(UserOrUUID);
                if (data == null)
                    return ActionResult.FailureReason("Unable to get user information for whitelist addition");

                obj = new WhitelistEntry { name = data.name, uuid = data.id };
            }
            else
                obj = new WhitelistEntry { name = user.Name, uuid = user.Id };

            WhitelistData.Add(obj);
            await SaveSkin(obj.uuid);

            // On a running server, "whitelist reload" follows the add so the server re-reads its
            // list.
            if(app.State == ApplicationState.Ready)
            {
                app.WriteLine($"whitelist add {obj.name}");
                app.WriteLine("whitelist reload");
            }
            else
                SaveWhitelist();

            return ActionResult.Success;
        }

        [JSONMethod]
        [RequiresPermissions(InGameActionsPermissions.RemoveFromWhitelist)]
        public void RemoveWhitelistEntry(string UserOrUUID)
        {
            // Matches by uuid or name against the cached list; a missing entry leaves everything
            // unchanged.
            var user = WhitelistData.Where((u) => u.uuid == UserOrUUID || u.name == UserOrUUID).FirstOrDefault();
            if (WhitelistData.Contains(user))
            {
                WhitelistData.Remove(user);

                // Removal follows the same rule as adding: console commands when the server is
                // ready, otherwise a direct rewrite of whitelist.json.
                if(app.State == ApplicationState.Ready)
                {
                    app.WriteLine($"whitelist remove {user.name}");
                    app.WriteLine("whitelist reload");
                }
                else
                    SaveWhitelist();
            }
        }
    }
#pragma warning restore CS0169
#pragma warning restore CS0649
}
