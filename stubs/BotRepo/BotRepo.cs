// Plain stand-in for the game's bot repository server (www.botrepo.example/gt2), which can't be
// had. It answers the three addresses the game calls, keeps each uploaded bot as it came (already
// scrambled by the game; nothing is decoded) with its user's name, in the folder given by the
// setting "bots", and checks no password. The game reaches it through http_proxy (see README.md):
//     dotnet run --project stubs/BotRepo -- --urls http://127.0.0.1:5080 --bots "$PWD/repo"
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public class BotRepo {
	public static void Main(string[] args) {
		Create(args).Run();
	}

	public static WebApplication Create(string[] args) {
		WebApplication app = WebApplication.CreateBuilder(args).Build();
		string folder = Directory.CreateDirectory(app.Configuration["bots"] ?? "repo").FullName;

		// The form holds user, pwd and file, sent as _MyBots/NAME.lua; NAME.user keeps the user.
		app.MapPost("/gt2/uploads2.php", async (HttpRequest request) => {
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
}
