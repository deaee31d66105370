// Stands in for the SpiGet plugin repository API (api.spiget.org/v2): answers from data/spiget/*.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace WebServices
{
	public static class SpiGet
	{
		public static Reply Answer(string folder, string[] path, NameValueCollection query)
		{
			string[] p = path.FirstOrDefault() == "v2" ? path[1..] : [];
			int.TryParse(p.ElementAtOrDefault(1), out int id);
			IEnumerable<JsonNode> resources = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "resources.json"))).AsArray();
			JsonNode resource = resources.FirstOrDefault(r => (int)r["id"] == id);
			switch (string.Join("/", p.Select((s, i) => i == 1 && id != 0 ? "{id}" : s)))
			{
				case "categories":
					return Reply.Json(200, File.ReadAllText(Path.Combine(folder, "categories.json")));
				case "resources":
					return Page(resources, query);
				case "categories/{id}/resources":
					return Page(resources.Where(r => (int)r["category"]["id"] == id), query);
				case "resources/{id}" when resource != null:
					return Reply.Json(200, resource.ToJsonString());
				case "resources/{id}/download" when resource != null:
					return Download(resource);
			}
			if (p.Length == 3 && p[0] == "search" && p[1] == "resources")
				return Page(resources.Where(r => ((string)r["name"]).Contains(p[2], StringComparison.OrdinalIgnoreCase)), query);
			return Reply.NotFound;
		}

		private static Reply Page(IEnumerable<JsonNode> items, NameValueCollection query)
		{
			string sort = query["sort"] ?? "";
			string field = sort.TrimStart('-', '+', ' ');
			Func<JsonNode, IComparable> key = r => r[field] is JsonValue v && v.TryGetValue(out double d) ? d : r[field]?.ToString() ?? "";
			if (field != "")
				items = sort.StartsWith("-") ? items.OrderByDescending(key) : items.OrderBy(key);
			int size = int.TryParse(query["size"], out int s) && s > 0 ? s : 10;
			int page = int.TryParse(query["page"], out int n) && n > 0 ? n : 1;
			return Reply.Json(200, new JsonArray(items.Skip((page - 1) * size).Take(size).Select(r => r.DeepClone()).ToArray()).ToJsonString());
		}

		/// <summary>
		/// Builds a jar holding only a generated plugin.yml, or for zip resources a zip that wraps
		/// that jar with a readme and a config; the real service serves the resource's actual
		/// uploaded file.
		/// </summary>
		private static Reply Download(JsonNode resource)
		{
			string name = (string)resource["name"];
			byte[] jar = Zip(("plugin.yml", $"name: {name}\nversion: {resource["version"]["id"]}\nmain: standin.{name.Replace(" ", "")}\n"));
			if (!((string)resource["file"]["type"]).EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
				return new Reply(200, "application/java-archive", jar);
			return new Reply(200, "application/zip", Zip((name.Replace(" ", "") + ".jar", jar), ("README.txt", $"{name}: put the jar in plugins/.\n"),
				(name.Replace(" ", "") + "/config.yml", "undo-limit: 10\n")));
		}

		private static byte[] Zip(params (string Name, object Data)[] entries)
		{
			using MemoryStream memory = new MemoryStream();
			using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
			{
				foreach (var entry in entries)
				{
					using Stream stream = archive.CreateEntry(entry.Name).Open();
					stream.Write(entry.Data as byte[] ?? Encoding.UTF8.GetBytes((string)entry.Data));
				}
			}
			return memory.ToArray();
		}
	}
}
