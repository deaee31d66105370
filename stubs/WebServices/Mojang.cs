// Stands in for Mojang's profile API, session server and skin texture host: answers from data/mojang.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace WebServices
{
	public static class Mojang
	{
		public static Reply Answer(string folder, string host, string[] path)
		{
			string key = path.LastOrDefault() ?? "";
			string route = host + "/" + string.Join("/", path.SkipLast(1));
			JsonArray profiles = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "profiles.json"))).AsArray();
			if (route == "api.mojang.com/users/profiles/minecraft")
			{
				JsonNode player = profiles.FirstOrDefault(p => ((string)p["name"]).Equals(key, StringComparison.OrdinalIgnoreCase));
				return player == null ? Reply.NotFound : Reply.Json(200, new JsonObject { ["id"] = (string)player["id"], ["name"] = (string)player["name"] }.ToJsonString());
			}
			if (route == "sessionserver.mojang.com/session/minecraft/profile")
			{
				JsonNode player = profiles.FirstOrDefault(p => ((string)p["id"]).Equals(key.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
				if (player == null)
					return new Reply(204, "application/json", []);
				string id = (string)player["id"], name = (string)player["name"];
				string url = "http://textures.minecraft.net/texture/" + Path.GetFileNameWithoutExtension((string)player["skin"]);
				JsonObject textures = new JsonObject { ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["profileId"] = id, ["profileName"] = name, ["textures"] = new JsonObject { ["SKIN"] = new JsonObject { ["url"] = url } } };
				string value = Convert.ToBase64String(Encoding.UTF8.GetBytes(textures.ToJsonString()));
				// This stub never signs the textures property and takes no query string, unlike
				// Mojang's session server, which adds a signature when asked with unsigned=false.
				return Reply.Json(200, new JsonObject { ["id"] = id, ["name"] = name, ["properties"] = new JsonArray(new JsonObject { ["name"] = "textures", ["value"] = value }) }.ToJsonString());
			}
			string skin = Path.Combine(folder, "skins", Path.GetFileName(key) + ".png");
			if (route == "textures.minecraft.net/texture" && File.Exists(skin))
				return new Reply(200, "image/png", File.ReadAllBytes(skin));
			return Reply.NotFound;
		}
	}
}
