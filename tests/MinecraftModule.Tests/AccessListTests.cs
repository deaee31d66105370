/*
 * Tests the module's OP list, whitelist and player heads with the game server stopped. Each test
 * builds its own TestHost and disposes it through using. Names added through the web API must end
 * up as ids in ops.json and whitelist.json, and removing the last entry must leave "[]". Heads
 * come back as base64 data URIs, which Head decodes into bitmaps so that sizes and pixels can be
 * checked. One test switches TZ to a zone west of UTC and restores it in finally, clearing the
 * cached zone data each time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftModule.Tests
{
	// OP list, whitelist and heads while the server is stopped, through the Mojang stand-in's players.
	public class AccessListTests
	{
		/// <summary>
		/// Dashless 32-digit ids that the tests expect the profile lookup to give for BlockSmith
		/// and RedstoneRosa; ops.json and whitelist.json are searched for these strings.
		/// </summary>
		private const string BlockSmith = "e62dce4621eb41f792a0a49d6c7fa844";
		private const string RedstoneRosa = "9706a86822894d0386d1610c07462f52";
		/// <summary>
		/// Saved heads are named &lt;id&gt;.png in this folder, found from the working directory,
		/// so the tests delete or create files here directly.
		/// </summary>
		private static readonly string Skins = Path.Combine(Environment.CurrentDirectory, "Plugins", "MinecraftModule", "WebRoot", "Skins");

		[Fact]
		public async Task OPsAreAddedByNameThroughTheProfileLookupAndRemovedFromOpsJson()
		{
			using var host = new TestHost();
			Assert.True((await host.Api.AddOPEntry("BlockSmith")).Status);
			// The failure reason is compared word for word, so a change to that message breaks
			// this test.
			Assert.Equal("Unable to get user information for OP addition", (await host.Api.AddOPEntry("NoSuchPlayer")).Reason);
			Assert.Contains(BlockSmith, host.ReadFile("ops.json"));
			Assert.Equal("BlockSmith", host.Api.LoadOPList().Single().name);

			host.Api.RemoveOPEntry("BlockSmith");
			// Removing the only entry must write exactly "[]", with no whitespace, since the whole
			// file text is compared.
			Assert.Equal("[]", host.ReadFile("ops.json"));
		}

		[Fact]
		public async Task WhitelistEntriesAreAddedByNameThroughTheProfileLookupAndRemovedFromWhitelistJson()
		{
			using var host = new TestHost();
			Assert.True((await host.Api.AddToWhitelist("RedstoneRosa")).Status);
			Assert.False((await host.Api.AddToWhitelist("NoSuchPlayer")).Status);
			Assert.Contains(RedstoneRosa, host.ReadFile("whitelist.json"));
			Assert.Equal(RedstoneRosa, host.Api.GetWhitelist().Single().uuid);

			host.Api.RemoveWhitelistEntry(RedstoneRosa);
			Assert.Equal("[]", host.ReadFile("whitelist.json"));
		}

		[Fact]
		public void ListsEditedAfterTheyWereReadAndHeadsUnderADayOldAreKeptByUtcTimeWestOfUtc()
		{
			// Saved so that finally can restore it; if TZ was unset this is null, and setting null
			// removes the variable again.
			string zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "America/Chicago");
			// Cached zone data is dropped so that the local time zone is looked up again and
			// follows the new TZ.
			TimeZoneInfo.ClearCachedData();
			try
			{
				using var host = new TestHost();
				// Both lists are read while they are empty, so the reads after the rewrite show
				// whether edits made after a read are picked up.
				Assert.Empty(host.Api.GetWhitelist());
				Assert.Empty(host.Api.LoadOPList());
				// Leaves a gap between the first reads and the rewrite of the files.
				Thread.Sleep(100);
				File.WriteAllText(Path.Combine(host.ServerPath, "ops.json"), $"[{{\"name\":\"BlockSmith\",\"uuid\":\"{BlockSmith}\",\"level\":4}}]");
				File.WriteAllText(Path.Combine(host.ServerPath, "whitelist.json"), $"[{{\"name\":\"RedstoneRosa\",\"uuid\":\"{RedstoneRosa}\"}}]");
				Assert.Equal("BlockSmith", host.Api.LoadOPList().Single().name);
				Assert.Equal("RedstoneRosa", host.Api.GetWhitelist().Single().name);

				string head = Path.Combine(Skins, Guid.NewGuid().ToString("N") + ".png");
				File.WriteAllText(head, "");
				// The head is 20 hours old by UTC. Taken as Chicago local time (UTC-6 or UTC-5)
				// and compared with a UTC clock, it would look 25 or 26 hours old, which is over a
				// day. It therefore survives LoadSkins only if its age is worked out in UTC.
				File.SetLastWriteTimeUtc(head, DateTime.UtcNow.AddHours(-20));
				host.Api.LoadSkins();
				Assert.True(File.Exists(head));
				// Removed so the empty file does not stay in the shared Skins folder.
				File.Delete(head);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		/// <summary>
		/// Decodes the data URI that GetHeadByUUID returns into a Bitmap, using the text after the
		/// first comma as base64.
		/// </summary>
		private static Bitmap Head(TestHost host, string id)
		{
			string head = host.Api.GetHeadByUUID(id);
			Assert.StartsWith("data:image/gif;base64,", head);
			return new Bitmap(new MemoryStream(Convert.FromBase64String(head.Substring(head.IndexOf(',') + 1))));
		}

		[Fact]
		public void AHeadIsTheSkinsFaceCroppedOrSteveForAnIdThatIsNoUUID()
		{
			using var host = new TestHost();
			// Deletes any saved head so that the one returned has to be made from the skin again.
			File.Delete(Path.Combine(Skins, RedstoneRosa + ".png"));
			using Bitmap head = Head(host, RedstoneRosa);
			Assert.Equal(new Size(64, 64), head.Size);
			Assert.Equal(Color.FromArgb(255, 60, 220, 120), head.GetPixel(32, 32));
			Assert.Equal(Color.FromArgb(255, 60, 220, 120), head.GetPixel(16, 48));

			using Bitmap steve = Head(host, "Steve");
			// "Steve" is no UUID, so the fallback head comes back, and its centre pixel is fully
			// transparent.
			Assert.Equal(0, steve.GetPixel(32, 32).A);
		}

		[Fact]
		public void LoadSkinsSavesTheHeadsOfTheOPAndWhitelistPlayers()
		{
			using var host = new TestHost();
			File.WriteAllText(Path.Combine(host.ServerPath, "ops.json"), $"[{{\"name\":\"BlockSmith\",\"uuid\":\"{BlockSmith}\",\"level\":4}}]");
			File.WriteAllText(Path.Combine(host.ServerPath, "whitelist.json"), $"[{{\"name\":\"RedstoneRosa\",\"uuid\":\"{RedstoneRosa}\"}}]");
			// Deleting both saved heads means LoadSkins has to fetch them again for the players
			// just written into the two lists.
			foreach (string id in new[] { BlockSmith, RedstoneRosa })
				File.Delete(Path.Combine(Skins, id + ".png"));

			host.Api.LoadSkins();
			// Waits for both files instead of checking at once, since the heads may be saved after
			// LoadSkins returns.
			TestHost.Until(() => File.Exists(Path.Combine(Skins, BlockSmith + ".png")) && File.Exists(Path.Combine(Skins, RedstoneRosa + ".png")), "the saved heads");
		}
	}
}
