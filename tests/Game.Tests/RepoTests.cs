/*
 * Runs BotRepo in-process for each test on loopback ports the system picks, with a temporary bots
 * folder, routes HttpClient through its http address as proxy and adds the certificate the repo
 * writes to the current user's root store. Dispose stops the repo, takes the certificate out and
 * deletes the folder before the base cleanup.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>
/// Upload and Load repo against the repository stand-in, started on a free loopback port with a
/// folder of its own; its certificate is trusted while the test runs.
/// </summary>
public class RepoTests : Scene {
	WebApplication repo;
	string bots = Directory.CreateTempSubdirectory().FullName;
	X509Store trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
	X509Certificate2 certificate;

	public RepoTests() {
		// Port 0 lets the system pick free ports; repo.Urls then holds the bound addresses.
		repo = BotRepo.Create(new string[] {"--urls", "http://127.0.0.1:0;https://127.0.0.1:0", "--bots", bots, "--Logging:LogLevel:Default", "Warning"});
		repo.StartAsync().Wait();
		// The same settings as starting the player with http_proxy=URL, https_proxy=URL and
		// SSL_CERT_FILE=BOTS/botrepo.crt.
		System.Net.Http.HttpClient.DefaultProxy = new WebProxy(repo.Urls.First(url => url.StartsWith("http:")));
		// The repo writes botrepo.crt into its bots folder when it starts, so it can only be read
		// after StartAsync.
		certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(bots, "botrepo.crt")));
		trusted.Open(OpenFlags.ReadWrite);
		trusted.Add(certificate);
	}

	void upload(string user, string bot) {
		// Picks the bot by its place in the upload list and waits five seconds for the request to
		// finish.
		run("type userField " + user, "type passField pw", "pick uploadDropdown " + options("uploadDropdown").IndexOf(bot), "click doUpload", "wait 5");
	}

	[Fact]
	public void UploadedBotsAreListedFetchedAndPlayed() {
		start("greeter", "function main() print('hello from ' .. getId()) while true do end end", "idle", IDLE);
		run("click uploadButton");
		Assert.True(shown("uploadWindow"));
		upload("alice", "greeter");
		Assert.Matches(@"^\(\d\d:\d\d\) Bot greeter uploaded by alice$", text("uploadStatus"));
		upload("bob", "idle");
		byte[] kept = File.ReadAllBytes(Path.Combine(bots, "greeter.lua"));
		// The stored file differs from the uploaded text: it starts with bytes 7, 8 and 9, and
		// Load repo must bring it back byte for byte.
		Assert.Equal(new byte[] {7, 8, 9}, kept.Take(3));
		File.Delete("_MyBots/greeter.lua");
		run("click loadRepoButton", "wait 5");
		// Fetched bots are listed with a star after the local ones; greeter was deleted locally,
		// so only idle is local.
		Assert.Equal(new string[] {"idle", "*greeter", "*idle"}, options("team2Dropdown"));
		Assert.EndsWith(" Loaded 2 files", text("loadRepoStatus"));
		Assert.Equal(kept, File.ReadAllBytes("_OtherBots/greeter.lua"));
		run("type fileName greeter");
		play("6", "*greeter", "idle", "idle", "idle");
		run("wait 0.1");
		Assert.Equal("hello from 7", text("debugLine"));
	}

	[Fact]
	public void AnUploadWithoutAUserIsRefused() {
		start("idle", IDLE);
		run("click uploadButton", "type passField pw", "click doUpload", "wait 5");
		Assert.Matches(@"^\(\d\d:\d\d\) Refused", text("uploadStatus"));
		// A refused upload leaves only the certificate in the repo's folder.
		Assert.Equal(new string[] {Path.Combine(bots, "botrepo.crt")}, Directory.GetFiles(bots));
	}

	public override void Dispose() {
		repo.StopAsync().Wait();
		trusted.Remove(certificate);
		trusted.Close();
		Directory.Delete(bots, true);
		base.Dispose();
	}
}
