/*
 * Builds one ModuleMain per test around a fresh temp server folder, a free loopback port and a
 * Java path that points at the MinecraftServer program in the test output directory, then takes
 * the app and web methods from Init. The static constructor starts one shared StandInServer and
 * points StandInNetwork at it for every host. Because StandInNetwork is global and VersionTests
 * swaps it, the assembly runs its tests one at a time.
 */
using MinecraftModule;
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WebServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftModule.Tests
{
	// The module as the panel joins it, with the web services and Minecraft server stand-ins.
	public sealed class TestHost : IDisposable
	{
		/// <summary>
		/// Started once in the static constructor and shared by all hosts.
		/// </summary>
		public static readonly StandInServer Web = new StandInServer();
		public readonly RecordingLogger Log = new RecordingLogger();
		public readonly string ServerPath = Directory.CreateTempSubdirectory("mc").FullName;
		public readonly ModuleMain Module;
		public readonly MinecraftApp App;
		public readonly WebMethods Api;

		/// <summary>
		/// The callback runs before the module is built, so any files it puts in the folder are
		/// already there at Init.
		/// </summary>
		public TestHost(Action<string> prepareServerFolder = null)
		{
			prepareServerFolder?.Invoke(ServerPath);
			Module = new ModuleMain(Log, new JsonConfigSerializer(), new PlatformInfo(), new RunningTasksManager());
			Module.settings.Minecraft.ServerPath = ServerPath;
			Module.settings.Minecraft.PortNumber = FreePort();
			Module.settings.Java.CustomPath = Path.Combine(AppContext.BaseDirectory, "MinecraftServer");
			// All settings are set before Init, and the casts assume Init hands back the concrete
			// MinecraftApp and WebMethods.
			Module.Init(out IApplicationWrapper app, out WebMethodsBase api);
			App = (MinecraftApp)app;
			Api = (WebMethods)api;
		}

		static TestHost()
		{
			Web.Start();
			StandInNetwork.Use(Web.Url);
		}

		private static int FreePort()
		{
			// Binding to port 0 lets the OS choose a free port, which is read back and then
			// released so the server can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void Until(Func<bool> condition, string what)
		{
			var watch = Stopwatch.StartNew();
			// Polls every 50 ms; if the condition stays false for 15 seconds, roughly 300 checks,
			// the assertion fails with the given description.
			while (!condition())
			{
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "Timed out waiting for " + what);
				Thread.Sleep(50);
			}
		}

		public string ReadFile(string name) => File.ReadAllText(Path.Combine(ServerPath, name));

		// Accepts the EULA, starts the server stand-in and waits until it's ready.
		public void StartServer()
		{
			File.WriteAllText(Path.Combine(ServerPath, "server.jar"), "");
			Api.AcceptEULA();
			Assert.True(App.Start().Status);
			Until(() => App.State == ApplicationState.Ready, "the server to be ready");
		}

		// A player that connects to the game port and sends its name, as the server stand-in expects.
		public TcpClient Join(string name)
		{
			// The client is returned so the caller's using keeps the connection open for the rest
			// of the test.
			var client = new TcpClient("127.0.0.1", Module.settings.Minecraft.PortNumber);
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			writer.WriteLine(name);
			Until(() => App.Users.Any(u => u.Name == name), name + " to join");
			return client;
		}

		public void Dispose()
		{
			// The server is stopped before its folder is deleted.
			App.Stop();
			Directory.Delete(ServerPath, true);
		}
	}

	public class RecordingLogger : ConsoleLogger
	{
		/// <summary>
		/// A concurrent queue lets Has enumerate the lines while other threads enqueue new ones.
		/// </summary>
		public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

		public bool Has(string text) => Lines.Any(l => l.Contains(text));

		/// <summary>
		/// The level is dropped, and only the message text is recorded.
		/// </summary>
		protected override void Write(string level, string message) => Lines.Enqueue(message);
	}
}
