// Stands in for the outside web services the module calls (SpiGet, Mojang, version feeds), routing on the host name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebServices
{
	public class StandInServer
	{
		private readonly string DataFolder;
		private HttpListener Listener;

		public StandInServer(string dataFolder = null)
		{
			DataFolder = Path.GetFullPath(dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data")).TrimEnd(Path.DirectorySeparatorChar);
		}

		public string Url { get; private set; }

		public void Start(int port = 0)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Url = $"http://127.0.0.1:{port}/";
			HttpListener listener = Listener = new HttpListener();
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = listener.GetContext();
						ThreadPool.QueueUserWorkItem(_ => Handle(context));
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			Listener?.Close();
		}

		private void Handle(HttpListenerContext context)
		{
			Reply reply;
			try
			{
				string url = context.Request.Url.AbsolutePath;
				string[] parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
				// Unlike the real services, each on its own host over HTTPS, all of them share one
				// plain HTTP listener here. The first path segment names the host, as
				// StandInNetwork rewrites the URL, and the rest is that service's path.
				string host = parts.FirstOrDefault()?.ToLowerInvariant() ?? "";
				if (host == "api.spiget.org")
					reply = SpiGet.Answer(Path.Combine(DataFolder, "spiget"), parts[1..], context.Request.QueryString);
				else if (host == "api.mojang.com" || host == "sessionserver.mojang.com" || host == "textures.minecraft.net")
					reply = Mojang.Answer(Path.Combine(DataFolder, "mojang"), host, parts[1..]);
				else
					reply = StaticFile(host, url.EndsWith("/") ? parts.Append("index.html") : parts);
			}
			catch (Exception ex)
			{
				reply = Reply.Json(500, "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}");
			}
			try
			{
				context.Response.StatusCode = reply.Status;
				context.Response.ContentType = reply.ContentType;
				context.Response.Close(reply.Body, false);
			}
			catch (Exception)
			{
				context.Response.Abort();
			}
		}

		private Reply StaticFile(string host, IEnumerable<string> parts)
		{
			string file = Path.GetFullPath(Path.Combine(parts.Prepend(DataFolder).ToArray()));
			if (Directory.Exists(file))
				file = Path.Combine(file, "index.html");
			if (host == "" || !file.StartsWith(DataFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
				return Reply.NotFound;
			string type = Path.GetExtension(file).ToLowerInvariant() switch
			{
				"" or ".json" => "application/json",
				".xml" => "application/xml",
				".html" => "text/html",
				_ => "application/octet-stream"
			};
			return new Reply(200, type, File.ReadAllBytes(file));
		}
	}

	public record Reply(int Status, string ContentType, byte[] Body)
	{
		public static Reply Json(int status, string json) => new Reply(status, "application/json", Encoding.UTF8.GetBytes(json));

		public static Reply NotFound => Json(404, "{\"error\":\"not found\"}");
	}
}
