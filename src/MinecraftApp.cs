/*
 * Runs a Minecraft server as a child Java process and follows it through its console output. Start
 * checks eula.txt, picks a jar, has the module save the server settings, then launches Java with
 * redirected streams. Both output streams feed ProcessOutput, which logs each line and either
 * moves State to Ready or updates Users. A continuation on process exit clears Users and resets
 * State to Stopped, which Stop waits for. Users is written from the output threads, so every
 * change to it here is locked.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MinecraftModule
{
	public class MinecraftApp : IApplicationWrapper
	{
		public ModuleMain Module { get; }
		public ApplicationState State { get; private set; } = ApplicationState.Stopped;
		public string KnownFailureReason { get; private set; } = "";
		public List<SimpleUser> Users { get; } = new List<SimpleUser>();

		private Process server;
		private Task serverExited;
		private MCConfig settings => Module.settings;
		private string EULAFile => Path.Combine(settings.Minecraft.ServerPath, "eula.txt");

		private static readonly Regex PlayerUUID = new Regex(@"UUID of player (\S+) is ([0-9a-fA-F-]+)");
		private static readonly Regex PlayerLeft = new Regex(@"\]: (\S+) left the game");

		public MinecraftApp(ModuleMain module)
		{
			Module = module;
		}

		public ActionResult Start()
		{
			if (State != ApplicationState.Stopped)
				return ActionResult.FailureReason("The server is already running.");

			// Unless SkipEULACheck is set, eula.txt must hold a line reading exactly eula=true
			// after trimming; a missing file fails the same way as an unaccepted one.
			if (!settings.Minecraft.SkipEULACheck && !(File.Exists(EULAFile) && File.ReadLines(EULAFile).Any(l => l.Trim() == "eula=true")))
				return Fail("The Minecraft EULA (https://aka.ms/MinecraftEULA) has not been accepted.");

			string jar = settings.Minecraft.ServerJAR;
			// An empty or [Autoselect] jar takes the second entry the selection source yields and
			// skips the first; with fewer than two entries jar stays null and Start fails below.
			if (string.IsNullOrEmpty(jar) || jar == "[Autoselect]")
				jar = MCConfig.JarSelectionSource(settings, this).Skip(1).FirstOrDefault();
			if (jar == null)
				return Fail($"No server jar was found in {settings.Minecraft.ServerPath}.");

			Module.SaveMinecraftServerSettings(true);

			var java = settings.Java;
			// The order of choice is CustomPath, then JavaVersion used as the executable path,
			// then java from the search path; for example, an empty CustomPath with JavaVersion
			// /usr/lib/jvm/x/bin/java runs that file.
			string javaPath = !string.IsNullOrEmpty(java.CustomPath) ? java.CustomPath : !string.IsNullOrEmpty(java.JavaVersion) ? java.JavaVersion : "java";
			server = new Process
			{
				StartInfo = new ProcessStartInfo(javaPath, $"-Xms{java.MinHeapSizeMB}M -Xmx{java.MaxHeapSizeMB}M {java.CustomOpts} -jar \"{jar}\" nogui {settings.Minecraft.AdditionalOpts}")
				{
					WorkingDirectory = settings.Minecraft.ServerPath,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}
			};
			server.OutputDataReceived += (s, e) => ProcessOutput(e.Data);
			server.ErrorDataReceived += (s, e) => ProcessOutput(e.Data);

			KnownFailureReason = "";
			try
			{
				server.Start();
			}
			catch (Exception ex)
			{
				return Fail($"Unable to start {javaPath}: {ex.Message}");
			}
			// State becomes Starting only once the process is running; ProcessOutput raises it to
			// Ready when the server prints its Done line.
			State = ApplicationState.Starting;
			server.BeginOutputReadLine();
			server.BeginErrorReadLine();
			// Runs when the process exits, whether it stopped normally, was killed or crashed; it
			// is the only place after launch that sets State back to Stopped.
			serverExited = server.WaitForExitAsync().ContinueWith(t =>
			{
				lock (Users)
					Users.Clear();
				State = ApplicationState.Stopped;
				Module.log.Activity("The Minecraft server has stopped.");
			});
			return ActionResult.Success;
		}

		private ActionResult Fail(string reason)
		{
			KnownFailureReason = reason;
			Module.log.Error(reason);
			return ActionResult.FailureReason(reason);
		}

		/// <summary>
		/// Sends the console stop command and waits up to StopTimeout seconds for the exit
		/// continuation; after that the whole process tree is killed and the wait goes on with no
		/// limit, so Stop returns only once State is Stopped.
		/// </summary>
		public void Stop()
		{
			if (State == ApplicationState.Stopped)
				return;

			State = ApplicationState.Stopping;
			WriteLine("stop");
			if (!serverExited.Wait(TimeSpan.FromSeconds(settings.Limits.StopTimeout)))
			{
				Module.log.Warning("The Minecraft server did not stop in time and will be killed.");
				server.Kill(true);
				serverExited.Wait();
			}
		}

		public void WriteLine(string line)
		{
			// Lines written while Stopped are dropped, so KillPlayer and SmitePlayer then do
			// nothing.
			if (State != ApplicationState.Stopped)
				server.StandardInput.WriteLine(line);
		}

		public void InjectOutput(string source, string line) => Module.log.Info($"[{source}] {line}");

		private void ProcessOutput(string line)
		{
			if (line == null)
				return;

			Module.log.Info(line);
			Match match;
			// Only the first test that matches acts on a line: "[Server thread/INFO]: Done
			// (2.5s)!" sets Ready, and "]: Steve left the game" removes every user named Steve.
			if (line.Contains("]: Done ("))
				State = ApplicationState.Ready;
			else if (line.Contains("You need to agree to the EULA"))
				KnownFailureReason = "The Minecraft server refused to start: its EULA has not been accepted.";
			else if ((match = PlayerUUID.Match(line)).Success)
				lock (Users)
					Users.Add(new SimpleUser { Name = match.Groups[1].Value, Id = match.Groups[2].Value });
			else if ((match = PlayerLeft.Match(line)).Success)
				lock (Users)
					Users.RemoveAll(u => u.Name == match.Groups[1].Value);
		}

		public bool AcceptEULA()
		{
			try
			{
				Directory.CreateDirectory(settings.Minecraft.ServerPath);
				File.WriteAllText(EULAFile, "#Accepted through the control panel (https://aka.ms/MinecraftEULA)\neula=true\n");
				KnownFailureReason = "";
				return true;
			}
			catch (Exception ex)
			{
				Module.log.Error($"Unable to accept the EULA: {ex.Message}");
				return false;
			}
		}

		// The Java installs of this machine: path of the java executable to its folder's name.
		public IDictionary<string, string> GetJavaVersions()
		{
			// Lists only the subfolders of the Java root that hold bin/java, or bin/java.exe on
			// Windows; a missing root gives an empty map.
			bool windows = Module.os == SupportedOS.Windows;
			string root = windows ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java") : "/usr/lib/jvm";
			if (!Directory.Exists(root))
				return new Dictionary<string, string>();

			return new DirectoryInfo(root).GetDirectories()
				.Select(d => (Name: d.Name, Path: Path.Combine(d.FullName, "bin", windows ? "java.exe" : "java")))
				.Where(j => File.Exists(j.Path))
				.ToDictionary(j => j.Path, j => j.Name);
		}

		public void KillPlayer(SimpleUser user) => WriteLine($"kill {user.Name}");

		public void SmitePlayer(SimpleUser user) => WriteLine($"execute at {user.Name} run summon minecraft:lightning_bolt ~ ~ ~");
	}
}
