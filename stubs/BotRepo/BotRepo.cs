// Plain stand-in for the game's bot repository server (www.botrepo.example/gt2), which can't be
// had. It answers the three addresses the game calls, keeps each uploaded bot as it came (already
// scrambled by the game; nothing is decoded) with its user's name, in the folder given by the
// setting "bots", and checks no password. The game reaches it through http_proxy and, for the
// upload, which it sends over https, https_proxy: a CONNECT is tunnelled to the stand-in's own https
// address, which shows a certificate for the repository's host made at start and kept as
// botrepo.crt in the bots folder, for the player to trust (SSL_CERT_FILE; see README.md):
//     dotnet run --project stubs/BotRepo -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5443" --bots "$PWD/repo"
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

public class BotRepo {
	public static void Main(string[] args) {
		Create(args).Run();
	}

	public static WebApplication Create(string[] args) {
		CertificateRequest certificateRequest = new CertificateRequest("CN=www.botrepo.example", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
		names.AddDnsName("www.botrepo.example");
		certificateRequest.CertificateExtensions.Add(names.Build());
		X509Certificate2 certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

		WebApplication app = null;
		WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
		builder.WebHost.ConfigureKestrel(kestrel => {
			kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
			kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Use(next => connection => tunnel(connection, next, app)));
		});
		app = builder.Build();
		string folder = Directory.CreateDirectory(app.Configuration["bots"] ?? "repo").FullName;
		File.WriteAllText(Path.Combine(folder, "botrepo.crt"), certificate.ExportCertificatePem());

		// The form holds user, pwd and file, sent as _MyBots/NAME.lua; NAME.user keeps the user.
		app.MapPost("/gt2/uploads2.php", async (HttpRequest request) => {
			if (!request.IsHttps)
				return "Refused: a password is taken over https only";
			IFormCollection form = await request.ReadFormAsync();
			string user = form["user"], pwd = form["pwd"];
			IFormFile file = form.Files["file"];
			if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pwd) || file == null)
				return "Refused: a user, a password and a bot are needed";
			string name = Path.GetFileNameWithoutExtension(file.FileName);
			using (FileStream kept = File.Create(Path.Combine(folder, name + ".lua")))
				await file.CopyToAsync(kept);
			File.WriteAllText(Path.Combine(folder, name + ".user"), user);
			return "Bot " + name + " uploaded by " + user;
		});

		// One line per kept bot: NAME USER.
		app.MapGet("/gt2/accounts/warriors.htm", () => string.Concat(Directory.GetFiles(folder, "*.user").Order()
			.Select(f => Path.GetFileNameWithoutExtension(f) + " " + File.ReadAllText(f) + "\n")));

		app.MapGet("/gt2/bots/{name}.lua", (string name) => {
			string path = Path.Combine(folder, Path.GetFileName(name) + ".lua");
			return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
		});
		return app;
	}

	/// <summary>
	/// Hands a connection on unless it opens with CONNECT; then answers it and relays what follows
	/// to the first https address.
	/// </summary>
	private static async Task tunnel(ConnectionContext connection, ConnectionDelegate next, WebApplication app) {
		PipeReader input = connection.Transport.Input;
		ReadResult read;
		string head;
		// A connection that has sent nothing when the server stops is let go at once.
		using (connection.Features.Get<IConnectionLifetimeNotificationFeature>().ConnectionClosedRequested.Register(input.CancelPendingRead)) {
			while (true) {
				read = await input.ReadAsync();
				head = Encoding.ASCII.GetString(read.Buffer.ToArray());
				if (read.IsCanceled || read.IsCompleted || head.Contains("\r\n\r\n") || (head.Length >= 8 && !head.StartsWith("CONNECT ")))
					break;
				input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
			}
		}
		if (read.IsCanceled)
			return;
		if (!head.StartsWith("CONNECT ") || !head.Contains("\r\n\r\n")) {
			input.AdvanceTo(read.Buffer.Start);
			await next(connection);
			return;
		}
		input.AdvanceTo(read.Buffer.GetPosition(head.IndexOf("\r\n\r\n") + 4));
		await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
		using (TcpClient server = new TcpClient()) {
			await server.ConnectAsync(IPAddress.Loopback, new Uri(app.Urls.First(url => url.StartsWith("https:"))).Port);
			await Task.WhenAny(input.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(connection.Transport.Output));
		}
	}
}
