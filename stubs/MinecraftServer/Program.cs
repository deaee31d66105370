// Stand-in for the Minecraft server (Java running the server jar): checks the jar and eula.txt,
// takes players as TCP clients that send their name, and runs a few console commands for real.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

class Player
{
	public string Name;
	public string Uuid;
	public TcpClient Client;
	public StreamWriter Writer;
}

static class Program
{
	static readonly ConcurrentDictionary<string, Player> Players = new ConcurrentDictionary<string, Player>(StringComparer.OrdinalIgnoreCase);

	static void Log(string message, string thread = "Server thread/INFO")
	{
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{thread}]: {message}");
	}

	static int Main(string[] args)
	{
		Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
		var watch = Stopwatch.StartNew();
		int jarIndex = Array.IndexOf(args, "-jar");
		string jar = jarIndex >= 0 && jarIndex + 1 < args.Length ? args[jarIndex + 1] : "";
		if (!File.Exists(jar))
		{
			Console.WriteLine($"Error: Unable to access jarfile {jar}");
			return 1;
		}
		bool eulaExists = File.Exists("eula.txt");
		if (!eulaExists || !File.ReadAllLines("eula.txt").Any(l => l.Trim() == "eula=true"))
		{
			if (!eulaExists)
			{
				Log("Failed to load eula.txt", "ServerMain/WARN");
			}
			Log("You need to agree to the EULA in order to run the server. Go to eula.txt for more info.", "ServerMain/INFO");
			if (!eulaExists)
			{
				File.WriteAllText("eula.txt", "#By changing the setting below to TRUE you are indicating your agreement to our EULA.\neula=false\n");
			}
			return 0;
		}
		string ip = "";
		int port = 25565;
		if (File.Exists("server.properties"))
		{
			foreach (string line in File.ReadAllLines("server.properties"))
			{
				if (line.StartsWith("#") || !line.Contains('='))
				{
					continue;
				}
				string key = line.Substring(0, line.IndexOf('=')).Trim();
				string value = line.Substring(line.IndexOf('=') + 1).Trim();
				if (key == "server-port" && int.TryParse(value, out int p))
				{
					port = p;
				}
				else if (key == "server-ip")
				{
					ip = value;
				}
			}
		}
		Log("Starting minecraft server version 1.21.4");
		Log($"Starting Minecraft server on {(ip == "" ? "*" : ip)}:{port}");
		// With no server-ip, this stub listens on loopback only even though it logs *; the real
		// server listens on all addresses in that case.
		var listener = new TcpListener(ip == "" ? IPAddress.Loopback : IPAddress.Parse(ip), port);
		listener.Start();
		new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
		Log($"Done ({watch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture)}s)! For help, type \"help\"");
		string command;
		while ((command = Console.ReadLine()) != null && command.Trim() != "stop")
		{
			RunCommand(command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
		}
		Log("Stopping the server");
		Log("Stopping server");
		foreach (Player player in Players.Values)
		{
			Disconnect(player, null);
		}
		listener.Stop();
		return 0;
	}

	static void AcceptLoop(TcpListener listener)
	{
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => HandleClient(client)) { IsBackground = true }.Start();
		}
	}

	/// <summary>
	/// Here a player is a TCP client that sends its name as one line; the real server speaks the
	/// Minecraft network protocol, so real game clients cannot join this stub.
	/// </summary>
	static void HandleClient(TcpClient client)
	{
		var player = new Player { Client = client };
		try
		{
			var stream = client.GetStream();
			var reader = new StreamReader(stream);
			player.Writer = new StreamWriter(stream) { AutoFlush = true };
			player.Name = reader.ReadLine()?.Trim();
			if (string.IsNullOrEmpty(player.Name))
			{
				client.Close();
				return;
			}
			if (FindEntry(ReadList("banned-players.json"), player.Name) != null)
			{
				player.Writer.WriteLine("You are banned from this server.");
				client.Close();
				Log($"Disconnecting {player.Name}: You are banned from this server.");
				return;
			}
			player.Uuid = OfflineUuid(player.Name);
			Players[player.Name] = player;
			Log($"UUID of player {player.Name} is {player.Uuid}");
			Log($"{player.Name} joined the game");
			while (reader.ReadLine() != null)
			{
			}
		}
		catch
		{
		}
		if (player.Name != null && Players.TryRemove(new KeyValuePair<string, Player>(player.Name, player)))
		{
			Log($"{player.Name} left the game");
		}
		client.Close();
	}

	static void Disconnect(Player player, string message)
	{
		if (!Players.TryRemove(new KeyValuePair<string, Player>(player.Name, player)))
		{
			return;
		}
		try
		{
			if (message != null)
			{
				player.Writer.WriteLine(message);
			}
			player.Client.Close();
		}
		catch
		{
		}
		Log($"{player.Name} left the game");
	}

	static string OfflineUuid(string name)
	{
		byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
		hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
		hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
		return new Guid(hash, true).ToString();
	}

	static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	static JsonArray ReadList(string file)
	{
		return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? new JsonArray() : new JsonArray();
	}

	static void WriteList(string file, JsonArray list)
	{
		File.WriteAllText(file, list.ToJsonString(Pretty));
	}

	static JsonNode FindEntry(JsonArray list, string name)
	{
		return list.FirstOrDefault(e => string.Equals((string)e?["name"], name, StringComparison.OrdinalIgnoreCase));
	}

	static string UuidOf(string name)
	{
		return Players.TryGetValue(name, out Player player) ? player.Uuid : OfflineUuid(name);
	}

	static void RunCommand(string[] parts)
	{
		string verb = parts.Length > 0 ? parts[0] : "";
		string name = parts.Length > 1 ? parts[1] : null;
		Players.TryGetValue(name ?? "", out Player online);
		if (verb == "kick" && name != null)
		{
			if (online == null)
			{
				Log("No player was found");
				return;
			}
			Log($"Kicked {online.Name}: Kicked by an operator");
			Disconnect(online, "Kicked by an operator");
		}
		else if (verb == "ban" && name != null)
		{
			JsonArray bans = ReadList("banned-players.json");
			if (FindEntry(bans, name) != null)
			{
				Log("Nothing changed. The player is already banned");
				return;
			}
			var now = DateTimeOffset.Now;
			bans.Add(new JsonObject
			{
				["uuid"] = UuidOf(name),
				["name"] = online?.Name ?? name,
				["created"] = now.ToString("yyyy-MM-dd HH:mm:ss ") + now.ToString("zzz").Replace(":", ""),
				["source"] = "Server",
				["expires"] = "forever",
				["reason"] = "Banned by an operator."
			});
			WriteList("banned-players.json", bans);
			Log($"Banned {online?.Name ?? name}: Banned by an operator.");
			if (online != null)
			{
				Disconnect(online, "You are banned from this server.");
			}
		}
		else if ((verb == "op" || verb == "deop") && name != null)
		{
			JsonArray ops = ReadList("ops.json");
			JsonNode entry = FindEntry(ops, name);
			if (verb == "op" && entry == null)
			{
				ops.Add(new JsonObject { ["uuid"] = UuidOf(name), ["name"] = online?.Name ?? name, ["level"] = 4, ["bypassesPlayerLimit"] = false });
				WriteList("ops.json", ops);
				Log($"Made {online?.Name ?? name} a server operator");
			}
			else if (verb == "deop" && entry != null)
			{
				ops.Remove(entry);
				WriteList("ops.json", ops);
				Log($"Made {(string)entry["name"]} no longer a server operator");
			}
			else
			{
				Log(verb == "op" ? "Nothing changed. The player already is an operator" : "Nothing changed. The player is not an operator");
			}
		}
		else if (verb == "whitelist" && name == "reload")
		{
			// Only logs a message here; the real command reloads whitelist.json from disk.
			Log("Reloaded the whitelist");
		}
		else if (verb == "whitelist" && (name == "add" || name == "remove") && parts.Length > 2)
		{
			string who = parts[2];
			Players.TryGetValue(who, out Player player);
			JsonArray list = ReadList("whitelist.json");
			JsonNode entry = FindEntry(list, who);
			if (name == "add" && entry == null)
			{
				list.Add(new JsonObject { ["uuid"] = UuidOf(who), ["name"] = player?.Name ?? who });
				WriteList("whitelist.json", list);
				Log($"Added {player?.Name ?? who} to the whitelist");
			}
			else if (name == "remove" && entry != null)
			{
				list.Remove(entry);
				WriteList("whitelist.json", list);
				Log($"Removed {(string)entry["name"]} from the whitelist");
			}
			else
			{
				Log(name == "add" ? "Player is already whitelisted" : "Player is not whitelisted");
			}
		}
		else if (verb == "kill" && name != null)
		{
			// Only logs a message and nothing dies; the real command kills the player.
			Log(online != null ? $"Killed {online.Name}" : "No entity was found");
		}
		else if (verb == "clear" && name != null)
		{
			// Always reports no items, unlike the real command, which removes items from the
			// player's inventory.
			Log(online != null ? $"No items were found on player {online.Name}" : "No player was found");
		}
		else if (verb == "execute" && parts.Length >= 6 && parts[1] == "at" && parts[3] == "run" && parts[4] == "summon" && parts[5] == "minecraft:lightning_bolt")
		{
			Players.TryGetValue(parts[2], out Player target);
			// Only logs a message; the real command spawns a lightning bolt at the player.
			Log(target != null ? "Summoned new Lightning Bolt" : "No entity was found");
		}
		else
		{
			Log("Unknown or incomplete command, see below for error");
		}
	}
}
