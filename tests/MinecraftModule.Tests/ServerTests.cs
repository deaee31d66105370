/*
 * These xUnit tests drive MinecraftApp and WebMethods through a fresh TestHost per test: starting
 * is refused until the EULA is accepted and a server jar exists, in-game actions and kicks or bans
 * reach the running server, and OP and whitelist changes show up in GetOPWhitelist. Each TestHost
 * is disposed by using, which stops the server and deletes its folder even when an assertion
 * fails.
 */
using ModuleShared;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftModule.Tests
{
	public class ServerTests
	{
		[Fact]
		public void StartIsRefusedUntilTheEULAIsAccepted_ThenTheServerRunsAndStops()
		{
			using var host = new TestHost();
			// An empty server.jar is written first, so the refusal that follows must come from the
			// EULA check.
			File.WriteAllText(Path.Combine(host.ServerPath, "server.jar"), "");

			Assert.False(host.App.Start().Status);
			Assert.Contains("EULA", host.Api.GetFailureReason());
			Assert.Equal(ApplicationState.Stopped, host.App.State);

			Assert.True(host.Api.AcceptEULA());
			Assert.True(host.App.Start().Status);
			TestHost.Until(() => host.App.State == ApplicationState.Ready, "the server to be ready");
			// The port that TestHost picked must be written into server.properties by the time the
			// server is ready.
			Assert.Contains("server-port=" + host.Module.settings.Minecraft.PortNumber, host.ReadFile("server.properties"));

			host.App.Stop();
			// State is read right after Stop with no polling, so Stop is expected to return only
			// once the server has stopped.
			Assert.Equal(ApplicationState.Stopped, host.App.State);
			Assert.True(host.Log.Has("Stopping server"));
		}

		[Fact]
		public void TheServersOwnEULARefusalAndAMissingJarAreFailureReasons()
		{
			using var host = new TestHost();
			// This host has neither a jar nor an accepted EULA, so start fails here.
			Assert.False(host.App.Start().Status);
			// Skipping the module's own EULA check moves the refusal on to the jar check.
			host.Module.settings.Minecraft.SkipEULACheck = true;
			Assert.Contains("No server jar", host.App.Start().Reason);

			File.WriteAllText(Path.Combine(host.ServerPath, "server.jar"), "");
			// Start now succeeds, but the server exits on its own, and the failure reason taken
			// from that exit mentions the EULA.
			Assert.True(host.App.Start().Status);
			TestHost.Until(() => host.App.State == ApplicationState.Stopped, "the server to exit");
			Assert.Contains("EULA", host.Api.GetFailureReason());
		}

		[Fact]
		public void InGameActionsOnAnOnlinePlayerReachTheServer()
		{
			using var host = new TestHost();
			host.StartServer();
			using var steve = host.Join("Steve");
			using var alex = host.Join("Alex");
			// The Id from Users is what every ByID call takes.
			string id = host.App.Users.Single(u => u.Name == "Steve").Id;

			host.Api.ClearInventoryByID(id);
			host.Api.KillByID(id);
			host.Api.SmiteByID(id);
			host.Api.KillByID("no-such-id");
			// Only the smite's answer is awaited, because the clear and kill were sent earlier and
			// their answers are expected to be logged already.
			TestHost.Until(() => host.Log.Has("Summoned new Lightning Bolt"), "the smite");
			Assert.True(host.Log.Has("No items were found on player Steve") && host.Log.Has("Killed Steve"));
			Assert.False(host.Log.Has("No entity was found"));

			host.Api.KickUserByID(id);
			TestHost.Until(() => host.App.Users.All(u => u.Name != "Steve"), "Steve to be kicked");
			// Once Steve is gone, Alex is the only user, so Single() picks him.
			host.Api.BanUserByID(host.App.Users.Single().Id);
			TestHost.Until(() => host.App.Users.Count == 0, "Alex to be banned");
			Assert.Contains("\"Alex\"", host.ReadFile("banned-players.json"));

			host.App.Stop();
			// Stopping the server must also empty the user list.
			Assert.Empty(host.App.Users);
		}

		[Fact]
		public async Task OPAndWhitelistChangesForAnOnlinePlayerGoThroughTheServerConsole()
		{
			using var host = new TestHost();
			host.StartServer();
			using var steve = host.Join("Steve");
			string id = host.App.Users.Single().Id;

			// AddOPEntry takes the player's name, while AddToWhitelist takes the user Id.
			Assert.True((await host.Api.AddOPEntry("Steve")).Status);
			Assert.True((await host.Api.AddToWhitelist(id)).Status);
			TestHost.Until(() => host.Log.Has("Added Steve to the whitelist") && host.Log.Has("Made Steve a server operator"), "the server's answers");
			var lists = host.Api.GetOPWhitelist();
			// Both lists must hold a single entry whose uuid equals the Id the module gave the
			// online player.
			Assert.Equal(id, lists.OPList.Single().uuid);
			Assert.Equal(id, lists.Whitelist.Single().uuid);

			host.Api.RemoveOPEntry("Steve");
			host.Api.RemoveWhitelistEntry(id);
			TestHost.Until(() => host.Log.Has("Removed Steve from the whitelist") && host.Log.Has("no longer a server operator"), "the server's answers");
			lists = host.Api.GetOPWhitelist();
			Assert.Empty(lists.OPList);
			Assert.Empty(lists.Whitelist);
		}
	}
}
