/*
 * Runs a four-team bot battle in Unity and drives both the menu that manages Lua bot scripts and
 * the fixed-step simulation of each match. The menu handlers list scripts from a local folder into
 * dropdowns, load and save them in an editor, download other players' scripts over HTTP into a
 * second folder, and post a scrambled copy of a script together with the user and password fields.
 * Pressing play runs startGame, which creates or reuses pools of bots, bullets and power-ups, all
 * of them also held in one shared things array. Update handles keys and mode changes. updateGame
 * then feeds real frame time into simulate in 0.02-second steps, which moves objects, shrinks the
 * gas circle and resolves contacts by a sweep along x. A result above -2 ends the match and shows
 * the winner.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;
using CI.HttpClient;
using System.IO;

public class Sim : MonoBehaviour {
	/// <summary>
	/// Fixed simulation step in seconds. updateGame runs simulate in whole steps of this size, and
	/// shootBullet scales bullet velocity by it.
	/// </summary>
	private static float DT = 0.02f;
	public static int TEAMS = 4;
	public static int MATES = 8;
	/// <summary>
	/// Derived sizes: 4 teams of 8 give 32 bots, 128 bullet slots and 16 power-ups, so THINGS is
	/// 176. A bot sits at index team*MATES+mate, so team 2 mate 3 is bots[19].
	/// </summary>
	public static int BOTS = TEAMS*MATES;
	public static int BULLETS = BOTS*4;
	public static int POWERUPS = TEAMS*4;
	private static int THINGS = BOTS + BULLETS + POWERUPS;
	/// <summary>
	/// PATH holds the user's own scripts and OTHERPATH receives downloaded ones. Dropdown entries
	/// store bare names without the folder and without the extension.
	/// </summary>
	private static string PATH = "_MyBots";
	private static string OTHERPATH = "_OtherBots";
	private static string EXT = "lua";

	public GameObject CAMERA;

	public GameObject editWindow;
	public GameObject editStatus;
	public GameObject textArea;
	public GameObject fileName;
	public GameObject openDropdown;
	public GameObject loadButton;
	public GameObject saveButton;
	public GameObject loadRepoButton;
	public GameObject loadRepoStatus;
	public GameObject team1Dropdown;
	public GameObject team2Dropdown;
	public GameObject team3Dropdown;
	public GameObject team4Dropdown;
	public GameObject seedField;
	public GameObject uploadButton;
	public GameObject editButton;
	public GameObject playButton;
	public GameObject uploadWindow;
	public GameObject uploadStatus;
	public GameObject userField;
	public GameObject passField;
	public GameObject uploadDropdown;
	public GameObject doUpload;
	public GameObject hudMenu;
	public GameObject hudGame;
	public GameObject finalResult;
	public GameObject theWinner;
	public GameObject elapsedTime;
	public GameObject timeMultiplier;
	public GameObject debugLine;

	public GameObject RED;
	public GameObject GOLD;
	public GameObject ORANGE;
	public GameObject CYAN;
	public GameObject GAZ;
	public GameObject BULLET;
	public GameObject MUZZLE;
	public GameObject IMPACT;
	public GameObject HIT;
	public GameObject PLASMA;
	public GameObject PW_ARMOR;
	public GameObject PW_ENERGY;
	public GameObject PW_BULLETS;
	public GameObject PW_MEDIKIT;

	public GameObject red_name;
	public GameObject red_mates;
	public GameObject red_kills;
	public GameObject red_energy;
	public GameObject red_health;
	public GameObject red_armor;
	public GameObject red_bullets;
	public GameObject gold_name;
	public GameObject gold_mates;
	public GameObject gold_kills;
	public GameObject gold_energy;
	public GameObject gold_health;
	public GameObject gold_armor;
	public GameObject gold_bullets;
	public GameObject orange_name;
	public GameObject orange_mates;
	public GameObject orange_kills;
	public GameObject orange_energy;
	public GameObject orange_health;
	public GameObject orange_armor;
	public GameObject orange_bullets;
	public GameObject blue_name;
	public GameObject blue_mates;
	public GameObject blue_kills;
	public GameObject blue_energy;
	public GameObject blue_health;
	public GameObject blue_armor;
	public GameObject blue_bullets;

	/// <summary>
	/// Match clock in simulated seconds. Only simulate advances it, so pausing stops it and the
	/// time scale speeds it up.
	/// </summary>
	public float cur_time;
	public MTRandom mtRandom;

	/// <summary>
	/// -2 means no result yet. -1 shows "Nobody" as the winner, and 0 to 3 pick the team whose HUD
	/// name label is shown. Update only checks whether the value is above -2.
	/// </summary>
	public int result = -2;

	/// <summary>
	/// Scaled frame time not yet consumed by fixed steps. Any leftover below DT carries over to the
	/// next frame.
	/// </summary>
	float time;

	public Bot[] bots = new Bot[BOTS];

	public int[] mates = new int[TEAMS];
	public int[] kills = new int[TEAMS];

	public Bullet[] bullets = new Bullet[BULLETS];
	public Powerup[] powerups = new Powerup[POWERUPS];
	/// <summary>
	/// Every bot, bullet and power-up in one array, so simulate can sort it by x and test pairs. It
	/// is filled on the first startGame and reused afterwards.
	/// </summary>
	private Thing[] things = new Thing[THINGS];

	public Arena arena;

	public enum Mode {
		MENU, GAME, WAIT
	}

	public Sim.Mode mode;

	public System.IO.FileStream debugFileStream;

	/// <summary>
	/// Set on the first edit after a load or save, so the save label is turned red only once per
	/// edit session.
	/// </summary>
	private bool textAreaChanged;
	/// <summary>
	/// Counts completed downloads in the current repository reload; each download callback
	/// increments it for the status text.
	/// </summary>
	private int loadRepoCount;

	private HttpClient client = new HttpClient();

	private float HUD_TIME = 1f;

	private bool gamePlaying;
	private bool gamePaused;

	/// <summary>
	/// False until the first startGame has created the pooled objects. Later games call init on the
	/// existing objects instead of instantiating new ones.
	/// </summary>
	private bool initialized;
	/// <summary>
	/// Pause toggle. simulate returns at once while it is set, and the bot animators run at speed
	/// 0.
	/// </summary>
	private bool freezeTime;

	/// <summary>
	/// Countdown in unscaled seconds until the next HUD refresh. startGame sets it to 0 so the
	/// first game frame refreshes at once.
	/// </summary>
	private float hudTime;

	/// <summary>
	/// Per-team sums from the latest HUD refresh. The old_ arrays keep the previous sums so that a
	/// label is rewritten only when its value changed.
	/// </summary>
	private float[] _energy=new float[TEAMS];
	private float[] _health=new float[TEAMS];
	private float[] _armor=new float[TEAMS];
	private float[] _shots=new float[TEAMS];

	private float[] old_energy=new float[TEAMS];
	private float[] old_health=new float[TEAMS];
	private float[] old_armor=new float[TEAMS];
	private float[] old_shots=new float[TEAMS];

	/// <summary>
	/// Speed factor for simulation and animation. It is changed only by doubling or halving and is
	/// clamped between 0.125 and 8.
	/// </summary>
	private float timeScale = 1f;

	/// <summary>
	/// Scale of the gas cylinder: x and z are rewritten each step to the circle's diameter, while y
	/// stays 8.
	/// </summary>
	private Vector3 _gazScale = new Vector3(1f, 8f, 1f);

	/// <summary>
	/// Unity calls this once; the program begins in menu mode.
	/// </summary>
	void Start () {
		mode = Sim.Mode.MENU;
		startMenu();
	}

	/// <summary>
	/// Builds the menu. Every file in PATH whose text after the last dot equals EXT becomes a bare
	/// name in the open, upload and four team dropdowns. For example "_MyBots/alpha.lua" gives
	/// start 8 and end at the last dot, yielding "alpha". Button and text listeners are attached
	/// here, and Start calls this once.
	/// </summary>
	void startMenu() {
		uploadWindow.SetActive(false);
		editWindow.SetActive(false);

		Dropdown openDD = openDropdown.GetComponent<Dropdown>();
		openDD.ClearOptions();
		Dropdown uploadDD = uploadDropdown.GetComponent<Dropdown>();
		uploadDD.ClearOptions();
		Dropdown team1dd = team1Dropdown.GetComponent<Dropdown>();
		team1dd.ClearOptions();
		Dropdown team2dd = team2Dropdown.GetComponent<Dropdown>();
		team2dd.ClearOptions();
		Dropdown team3dd = team3Dropdown.GetComponent<Dropdown>();
		team3dd.ClearOptions();
		Dropdown team4dd = team4Dropdown.GetComponent<Dropdown>();
		team4dd.ClearOptions();
		System.Collections.Generic.List<string> opts = new System.Collections.Generic.List<string>();
		if (System.IO.Directory.Exists(PATH)) {
			string[] fileEntries = System.IO.Directory.GetFiles(PATH);
			for (int i = 0; i < fileEntries.Length; i++) {
				string n = fileEntries [i];
				int start = PATH.Length + 1; // plus the separator
				// end is the last dot anywhere in the path. A file with no dot gives -1, so ext
				// becomes the whole path, which never equals EXT, and the file is skipped.
				int end = n.LastIndexOf('.');
				string ext = n.Substring(end+1);
				if (ext.CompareTo(EXT) == 0) {
					n = n.Substring (start, end-start);
					opts.Add (n);
				}
			}
		}

		// The editor starts with default.lua from PATH when it exists, and otherwise with the
		// default script bundled as a Resources text asset.
		string newbot = "default";
		string path = System.IO.Path.Combine(PATH, newbot + '.' + EXT);
		string script;
		if (System.IO.File.Exists(path)) {
			script = System.IO.File.ReadAllText(path);
		} else {
			TextAsset file = Resources.Load("MoonSharp/Scripts/default.txt") as TextAsset;
			script = file.text;
		}
		textArea.GetComponent<InputField>().text = script;
		fileName.GetComponent<InputField>().text = newbot;

		// With no saved scripts, the open and upload dropdowns stay empty. Only the team dropdowns
		// get "$default", which startGame maps to the bundled script.
		if (opts.Count > 0) {
			openDD.AddOptions(opts);
			uploadDD.AddOptions(opts);
			team1dd.AddOptions(opts);
			team2dd.AddOptions(opts);
			team3dd.AddOptions(opts);
			team4dd.AddOptions(opts);
		} else {
			opts.Add("$" + newbot);
			team1dd.AddOptions(opts);
			team2dd.AddOptions(opts);
			team3dd.AddOptions(opts);
			team4dd.AddOptions(opts);
		}

		CAMERA.GetComponent<GhostCamera>().setGame(false);
		hudMenu.SetActive(true);
		hudGame.SetActive(false);
		finalResult.SetActive(false);

		Button btn = playButton.GetComponent<Button>();
		btn.onClick.AddListener(TaskOnClickPlay);
		
		Button loadit = loadButton.GetComponent<Button>();
		loadit.onClick.AddListener(TaskOnClickLoad);
		
		Button saveit = saveButton.GetComponent<Button>();
		saveit.onClick.AddListener(TaskOnClickSave);
		
		Button uploadit = uploadButton.GetComponent<Button>();
		uploadit.onClick.AddListener(TaskOnClickUpload);
		
		Button editit = editButton.GetComponent<Button>();
		editit.onClick.AddListener(TaskOnClickEdit);
		
		Button upload = doUpload.GetComponent<Button>();
		upload.onClick.AddListener(TaskOnClickDoUpload);

		Button loadrepo = loadRepoButton.GetComponent<Button>();
		loadrepo.onClick.AddListener(TaskOnClickLoadRepo);

		InputField tt = textArea.GetComponent<InputField>();
		tt.onValueChanged.AddListener(TaskOnTextAreaChange);
	}

	/// <summary>
	/// Marks the buffer as modified on the first change after a load or save and shows a red bold
	/// SAVE label. Later changes do nothing until a load or save clears the flag.
	/// </summary>
	void TaskOnTextAreaChange(String str) {
		if (!textAreaChanged) {
			textAreaChanged = true;
			Button save = saveButton.GetComponent<Button>();
			Text txt = save.transform.Find("Text").GetComponent<Text>();
			txt.text = "<color=red><b>SAVE</b></color>";
		}
	}
	
	/// <summary>
	/// First rebuilds the four team dropdowns from local scripts, using the same extension filter
	/// as startMenu but without the "$" fallback. It then requests the account list. Each list line
	/// up to its first space is a bot name; that name is added to the team dropdowns with a '*'
	/// prefix and its script is downloaded into OTHERPATH. Downloads finish asynchronously in any
	/// order.
	/// </summary>
	void TaskOnClickLoadRepo() {
		if (System.IO.Directory.Exists(PATH)) {
			Dropdown team1dd = team1Dropdown.GetComponent<Dropdown>();
			team1dd.ClearOptions();
			Dropdown team2dd = team2Dropdown.GetComponent<Dropdown>();
			team2dd.ClearOptions();
			Dropdown team3dd = team3Dropdown.GetComponent<Dropdown>();
			team3dd.ClearOptions();
			Dropdown team4dd = team4Dropdown.GetComponent<Dropdown>();
			team4dd.ClearOptions();
			string[] fileEntries = System.IO.Directory.GetFiles(PATH);
			System.Collections.Generic.List<string> opts = new System.Collections.Generic.List<string>();
			for (int i = 0; i < fileEntries.Length; i++) {
				string n = fileEntries [i];
				int start = PATH.Length + 1; // plus the separator
				int end = n.LastIndexOf('.');
				string ext = n.Substring(end+1);
				if (ext.CompareTo(EXT) == 0) {
					n = n.Substring (start, end-start);
					opts.Add (n);
				}
			}
			team1dd.AddOptions(opts);
			team2dd.AddOptions(opts);
			team3dd.AddOptions(opts);
			team4dd.AddOptions(opts);
		}


		// reloads from web and also updates the drop-downs
		loadRepoCount = 0;

		// The folder must exist before the download callbacks open files in it with
		// FileMode.Create.
		if (!System.IO.Directory.Exists(OTHERPATH)) {
			System.IO.Directory.CreateDirectory (OTHERPATH);
		}

		Action<HttpResponseMessage<string>> action = (response) => {
			string content = response.Data;
			StringReader reader = new StringReader (content);
			string line;
			while ((line = reader.ReadLine()) != null) {
				// A line such as "alpha 12" gives pos 5 and the name "alpha". A line without a
				// space stops parsing, and any lines after it are ignored.
				int pos = line.IndexOf(' ');
				if (pos < 0) {
					break;
				}
				string name = line.Substring(0,pos);
				// pathInside returns null when the name would resolve outside OTHERPATH, for
				// example a name containing "../". Such lines get no dropdown entry and no
				// download.
				string filePath = pathInside(OTHERPATH, name+'.'+EXT);
				if (filePath == null) {
					continue;
				}
				
				// The '*' prefix tells startGame to load the script from OTHERPATH through
				// reloadDownloaded. The same OptionData object is added to all four dropdowns.
				Dropdown.OptionData data = new Dropdown.OptionData('*'+name);
				team1Dropdown.GetComponent<Dropdown>().options.Add(data);
				team2Dropdown.GetComponent<Dropdown>().options.Add(data);
				team3Dropdown.GetComponent<Dropdown>().options.Add(data);
				team4Dropdown.GetComponent<Dropdown>().options.Add(data);
				
				client.GetByteArray(new System.Uri("http://www.botrepo.example/gt2/bots/"+name+'.'+EXT), HttpCompletionOption.AllResponseContent, (r) => {
					byte[] d = r.Data;
					// FileMode.Create overwrites an earlier download of the same name. filePath is
					// declared inside the loop, so each callback writes its own file.
					using (System.IO.FileStream f = new System.IO.FileStream(filePath, System.IO.FileMode.Create)) {
						f.Write(d, 0, d.Length);
					}
					loadRepoCount++;
					string now = '('+formatHour(System.DateTime.Now) + ") ";
					loadRepoStatus.GetComponent<Text>().text = now + " Loaded " + loadRepoCount + " files";
				});
			}
		};

		client.GetString(new System.Uri("http://www.botrepo.example/gt2/accounts/warriors.htm"), action);
	}

	/// <summary>
	/// Resolves folder and folder/file to absolute paths and returns the file path only if it
	/// starts with the folder path plus a separator, compared ignoring case. "a.lua" in
	/// "_OtherBots" yields ".../_OtherBots/a.lua", while "../x.lua" resolves beside the folder and
	/// yields null. Any exception, such as one from invalid characters, also yields null.
	/// </summary>
	private static string pathInside(string folder, string file) {
		try {
			// Trailing separators are trimmed and exactly one is appended. "_OtherBots" and
			// "_OtherBots/" therefore give the same prefix, and a sibling such as "_OtherBotsX"
			// does not match.
			string baseDir = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, file));
			return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
		} catch (Exception) {
			return null;
		}
	}

	/// <summary>
	/// Formats the time as HH:MM with zero padding; 9:05 gives "09:05".
	/// </summary>
	private string formatHour(System.DateTime now) {
		return (now.Hour<10?"0"+now.Hour:now.Hour.ToString()) + (now.Minute<10 ? ":0"+now.Minute : ":"+now.Minute);
	}
	
	/// <summary>
	/// Posts the user field, the password field and the selected script as multipart form data. The
	/// file body is a 32-byte header followed by the script XORed with a 12-byte key mixed from
	/// header bytes 4 to 15. reloadDownloaded reverses exactly this layout. The reply is decoded as
	/// UTF-8 and shown with a timestamp.
	/// </summary>
	void TaskOnClickDoUpload() {
		// this script uploads
		MultipartFormDataContent content = new CI.HttpClient.MultipartFormDataContent ();
		content.Add(new StringContent(userField.GetComponent<InputField>().text),"user");
		content.Add(new StringContent(passField.GetComponent<InputField>().text),"pwd");

		Dropdown dd = uploadDropdown.GetComponent<Dropdown>();
		// The option text is a bare name taken from startMenu or TaskOnClickSave, so the file is
		// looked up in PATH with the extension added.
		string fname = dd.options [dd.value].text + '.' + EXT;
		fname = System.IO.Path.Combine (PATH, fname);

		// read the file, scramble it and fill the memory stream to send
		System.IO.FileStream src = new System.IO.FileStream (fname, System.IO.FileMode.Open);
		System.IO.MemoryStream ms = new System.IO.MemoryStream ();

		// prepare header for MemoryStream
		byte[] newheader = new byte[32];
		for (int h=0; h<newheader.Length; h++) {
			newheader[h] = (byte)((UnityEngine.Random.value)*255f);
		}
		newheader [0] = 7;
		newheader [1] = 8;
		newheader [2] = 9;
		ms.Write (newheader, 0, newheader.Length);

		// scramble
		byte[] sig = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C };
		for (int j=0;j<sig.Length;j++) {
			sig [j] ^= newheader [4 + j];
		}
		int b;
		int i = 0;
		while ((b = src.ReadByte()) >= 0) {
			// Script byte i uses key byte i mod 12, so the key repeats every 12 bytes; the byte at
			// offset 12 uses key[0] again.
			byte v = (byte)(b ^ sig[i++ % sig.Length]);
			ms.WriteByte(v);
		}
		src.Close ();
		// Rewinds the stream so StreamContent sends from the start rather than from the end just
		// written.
		ms.Seek (0, System.IO.SeekOrigin.Begin);

		// fname still includes the PATH folder, and that full relative path is passed as the form
		// file name.
		content.Add (new StreamContent(ms, "application/octet-stream"), "file", fname);

		client.Post (new System.Uri ("https://www.botrepo.example/gt2/uploads2.php"), content, HttpCompletionOption.AllResponseContent, (r) => {
			string answer = System.Text.Encoding.UTF8.GetString (r.Data);
			string now = '('+formatHour(System.DateTime.Now) + ") ";
			uploadStatus.GetComponent<Text>().text = now + answer;
		});
	}

	/// <summary>
	/// Each click shows or hides the upload window.
	/// </summary>
	void TaskOnClickUpload() {
		uploadWindow.SetActive(!uploadWindow.activeSelf);
	}

	/// <summary>
	/// Each click shows or hides the script editor.
	/// </summary>
	void TaskOnClickEdit() {
		editWindow.SetActive(!editWindow.activeSelf);
	}
	
	/// <summary>
	/// Reads the selected script from PATH into the editor and puts its name in the file-name
	/// field. The save label and flag are reset after the text is assigned, because assigning it
	/// fires the change listener and would otherwise mark the freshly loaded buffer as modified.
	/// </summary>
	void TaskOnClickLoad() {
		Dropdown dd = openDropdown.GetComponent<Dropdown>();
		string newbot = dd.options[dd.value].text;
		string path = System.IO.Path.Combine(PATH, newbot + '.' + EXT);
		string script = System.IO.File.ReadAllText(path);
		textArea.GetComponent<InputField>().text = script;
		fileName.GetComponent<InputField>().text = newbot;

		string now = "loaded at " + formatHour(System.DateTime.Now);
		editStatus.GetComponent<Text>().text = "Bot <b>" + newbot + "</b> " + now;

		Button save = saveButton.GetComponent<Button>();
		Text txt = save.transform.Find("Text").GetComponent<Text>();
		txt.text = "Save";
		textAreaChanged = false;
	}
	
	/// <summary>
	/// Writes the editor text to PATH under the name in the file-name field, creating the folder if
	/// needed. If no option in the open dropdown matches that name, the name is appended to the
	/// open, upload and four team dropdowns. Otherwise the status reports an overwrite. Only the
	/// open dropdown is searched for an existing entry.
	/// </summary>
	void TaskOnClickSave() {
		Button save = saveButton.GetComponent<Button>();
		Text txt = save.transform.Find("Text").GetComponent<Text>();
		txt.text = "Save";
		textAreaChanged = false;

		if (!System.IO.Directory.Exists(PATH)) {
			System.IO.Directory.CreateDirectory (PATH);
		}

		string newbot = fileName.GetComponent<InputField>().text;
		System.IO.File.WriteAllText(System.IO.Path.Combine(PATH, newbot + '.' + EXT), textArea.GetComponent<InputField>().text);

		Dropdown dd = openDropdown.GetComponent<Dropdown>();
		System.Collections.Generic.List<Dropdown.OptionData> opts = dd.options;
		bool overwrite = false;
		for (int i=0;i<opts.Count;i++) {
			// The true argument makes the comparison ignore case. Saving "Alpha" after "alpha"
			// therefore counts as an overwrite and adds no new entry.
			if (String.Compare(opts[i].text,newbot,true) == 0) {
				overwrite = true;
				break;
			}
		}

		if (!overwrite) {
			dd.options.Add(new Dropdown.OptionData(newbot));

			Dropdown ul = uploadDropdown.GetComponent<Dropdown>();
			ul.options.Add(new Dropdown.OptionData(newbot));

			Dropdown t1 = team1Dropdown.GetComponent<Dropdown>();
			t1.options.Add(new Dropdown.OptionData(newbot));

			Dropdown t2 = team2Dropdown.GetComponent<Dropdown>();
			t2.options.Add(new Dropdown.OptionData(newbot));

			Dropdown t3 = team3Dropdown.GetComponent<Dropdown>();
			t3.options.Add(new Dropdown.OptionData(newbot));

			Dropdown t4 = team4Dropdown.GetComponent<Dropdown>();
			t4.options.Add(new Dropdown.OptionData(newbot));
		}

		string now = overwrite ? "overwritted" : "saved";
		now = now + " at " + formatHour(System.DateTime.Now);
		editStatus.GetComponent<Text>().text = "Bot <b>" + newbot + "</b> " + now;
	}

	/// <summary>
	/// With no game playing, this starts one and relabels the button STOP. While a game is playing,
	/// a click closes any debug stream. It returns the button to PLAY only when gamePaused is set,
	/// which the exit key or a finished match sets; otherwise the game keeps running.
	/// </summary>
	void TaskOnClickPlay() {
		if (gamePlaying) {
			if (debugFileStream != null) {
				debugFileStream.Close();
				debugFileStream = null;
			}

			if (gamePaused) {
				gamePlaying = false;
				gamePaused = false;
				Text txt = playButton.transform.Find("Text").GetComponent<Text>();
				txt.text = "<b>PLAY</b>";
			}
		} else {
			gamePlaying = true;
			Text txt = playButton.transform.Find("Text").GetComponent<Text>();
			txt.text = "<b>STOP</b>";

			startGame();
		}
	}

	/// <summary>
	/// Reads a downloaded script. If the first three bytes are not the marker written by
	/// TaskOnClickDoUpload, the file is read again from the start as plain text. Otherwise the key
	/// is rebuilt from header bytes 4 to 15 and the bytes after the header are XORed back using the
	/// same offset-mod-12 index. The result is decoded by a StreamReader.
	/// </summary>
	private string reloadDownloaded(string filename) {
		System.IO.FileStream newbot = new System.IO.FileStream(filename, System.IO.FileMode.Open);
		byte[] header = new byte[32];
		// This consumes the 32 header bytes, so the loop below starts at the first scrambled byte
		// with i at 0, as on upload. A file shorter than three bytes leaves zeros in the header
		// and is read as plain text.
		newbot.Read (header, 0, header.Length);
		// check if the file is downloaded
		if (header[0] != 7 || header[1] != 8 || header[2] != 9) {
			// normal file... just read as is
			newbot.Close();
			return System.IO.File.ReadAllText(filename);
		}
		System.IO.MemoryStream ms = new System.IO.MemoryStream ();
		int b;
		byte[] sig = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C };
		for (int j=0;j<sig.Length;j++) {
			sig [j] ^= header [4 + j];
		}
		int i = 0;
		while ((b = newbot.ReadByte()) >= 0) {
			byte v = (byte)(b ^ sig[i++ % sig.Length]);
			ms.WriteByte(v);
		}
		newbot.Close ();
		ms.Seek (0, System.IO.SeekOrigin.Begin);
		System.IO.StreamReader reader = new System.IO.StreamReader (ms);
		return reader.ReadToEnd ();
	}

	/// <summary>
	/// Resets the clocks and the HUD, switches to GAME mode and seeds the random generator, then
	/// fills the pools. On the first call it instantiates bullets, bots and power-ups and appends
	/// them to things in that order (128, 32, 16). Later calls run init on the same objects, so
	/// things keeps its entries. Each team's bots ring one of the points (±70, ±70).
	/// </summary>
	void startGame() {
		cur_time = 0;
		time = 0;

		hudTime = 0;

		CAMERA.GetComponent<GhostCamera>().setGame(true);
		hudMenu.SetActive(false);
		hudGame.SetActive(true);

		mode = Sim.Mode.GAME;

		GAZ.SetActive(true);

		if (!initialized) {
			arena = new Arena(this);
		}
		
		// The gas circle restarts at its starting radius every game, and simulate shrinks it from
		// there.
		arena.gazRadius = arena.GAZ_START;

		string[] names = new string[TEAMS];

		Dropdown team1dd = team1Dropdown.GetComponent<Dropdown>();
		names[0] = team1dd.options[team1dd.value].text;

		Dropdown team2dd = team2Dropdown.GetComponent<Dropdown>();
		names[1] = team2dd.options[team2dd.value].text;

		Dropdown team3dd = team3Dropdown.GetComponent<Dropdown>();
		names[2] = team3dd.options[team3dd.value].text;

		Dropdown team4dd = team4Dropdown.GetComponent<Dropdown>();
		names[3] = team4dd.options[team4dd.value].text;
		
		int cnt = 0;
		
		// A seed that parses as an unsigned integer repeats the same draws from mtRandom.
		// Otherwise a random seed is drawn and written back into the field so the match can be
		// replayed.
		string seed = seedField.GetComponent<InputField>().text;
		uint random;
		try {
			random = uint.Parse(seed);
		} catch (Exception) {
			random = (uint)((UnityEngine.Random.value)*4294967296f);
			seedField.GetComponent<InputField>().text = random.ToString();
		}
		mtRandom = new MTRandom (random);
		
		// Every team starts with MATES bots alive and zero kills.
		for (int m=0;m<TEAMS;m++) {
			mates[m] = MATES;
			kills[m] = 0;
		}
		red_mates.GetComponent<TextMeshProUGUI> ().text = "<color=red> MATES:</color> "+num(MATES);
		gold_mates.GetComponent<TextMeshProUGUI> ().text = "<color=yellow> MATES:</color> "+num(MATES);
		orange_mates.GetComponent<TextMeshProUGUI> ().text = "<color=orange> MATES:</color> "+num(MATES);
		blue_mates.GetComponent<TextMeshProUGUI> ().text = "<color=blue> MATES:</color> "+num(MATES);

		red_kills.GetComponent<TextMeshProUGUI> ().text = "<color=red> KILLS:</color> "+num(0);
		gold_kills.GetComponent<TextMeshProUGUI> ().text = "<color=yellow> KILLS:</color> "+num(0);
		orange_kills.GetComponent<TextMeshProUGUI> ().text = "<color=orange> KILLS:</color> "+num(0);
		blue_kills.GetComponent<TextMeshProUGUI> ().text = "<color=blue> KILLS:</color> "+num(0);
		
		// On the first call, bullets fill entries 0 to 127 of things before any bot is added.
		for (int k=0;k<BULLETS;k++) {
			if (initialized) {
				bullets[k].init();
			} else {
				Bullet b = bullets [k] = new Bullet (this, Instantiate(BULLET), Instantiate(IMPACT), Instantiate(HIT));
				things[cnt++] = b;
			}
		}
		
		int team = 0;
		float radius = 5f;
		
		float x = 70f;
		float z = 70f;
		
		// Mate j sits at angle j*2π/8 on a circle of radius 5. For team 0, j=0 lands at (70, 75)
		// and j=2 at (75, 70).
		for (int j=0;j<MATES;j++) {
			float x2 = x + radius * Mathf.Sin (j*2*Mathf.PI/MATES);
			float z2 = z + radius * Mathf.Cos (j*2*Mathf.PI/MATES);
			float y2 = 0;
			string script = string.Empty;

			string name = names [team];
      // Only the first 13 characters are shown on the HUD, and the label keeps any '$' or '*'
      // prefix.
      string name_rep = name.Length>13? name.Substring(0,13) : name; 
      red_name.GetComponent<TextMeshProUGUI> ().text = "<color=red>"+ name_rep +"</color>";

			string script_path = PATH;
			// "$" selects the bundled default script. "*" strips the prefix and loads from
			// OTHERPATH through reloadDownloaded. Any other name is read as plain text from PATH.
			// For "*alpha" the path is "_OtherBots/alpha.lua" and the bot is named "alpha". A
			// missing file leaves the script empty.
			if (name[0] == '$') {
				TextAsset file = Resources.Load("MoonSharp/Scripts/default.txt") as TextAsset;
				script = file.text;
			} else {
				bool downloaded = false;
				if (name[0] == '*') {
					downloaded = true;
					script_path = OTHERPATH;
					name = name.Substring (1,name.Length-1);
				}
				string path = System.IO.Path.Combine(script_path, name + '.' + EXT);
				if (System.IO.File.Exists(path)) {
					script = (downloaded) ? reloadDownloaded(path) : System.IO.File.ReadAllText(path);
				}
			}
			
			if (initialized) {
				// The heading is 2π times a draw from mtRandom, taken in bot order, so the seed
				// fixes every bot's starting heading.
				bots[team*MATES+j].init(name, script, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat());
			} else {
				Bot bot = bots [team*MATES + j] = new Bot (this, name, script, team, j, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat(), Instantiate(RED), Instantiate(MUZZLE));
				things[cnt++] = bot;
			}
		}
		// Teams 1 to 3 repeat the same placement around (-70,-70), (70,-70) and (-70,70), each
		// with its own prefab and HUD name label.
		team=1;
		
		x = -70f;
		z = -70f;
		
		for (int j=0;j<MATES;j++) {
			float x2 = x + radius * Mathf.Sin (j*2*Mathf.PI/MATES);
			float z2 = z + radius * Mathf.Cos (j*2*Mathf.PI/MATES);
			float y2 = 0;
			string script = string.Empty;
			
			string name = names [team];
			string name_rep = name.Length>13? name.Substring(0,13) : name; 
			gold_name.GetComponent<TextMeshProUGUI> ().text = "<color=yellow>"+ name_rep +"</color>";
			
			string script_path = PATH;
			if (name[0] == '$') {
				TextAsset file = Resources.Load("MoonSharp/Scripts/default.txt") as TextAsset;
				script = file.text;
			} else {
				bool downloaded = false;
				if (name[0] == '*') {
					downloaded = true;
					script_path = OTHERPATH;
					name = name.Substring (1,name.Length-1);
				}
				string path = System.IO.Path.Combine(script_path, name + '.' + EXT);
				if (System.IO.File.Exists(path)) {
					script = (downloaded) ? reloadDownloaded(path) : System.IO.File.ReadAllText(path);
				}
			}
			
			if (initialized) {
				bots[team*MATES+j].init(name, script, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat());
			} else {
				Bot bot = bots [team*MATES + j] = new Bot (this, name, script, team, j, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat(), Instantiate(GOLD), Instantiate(MUZZLE));
				things[cnt++] = bot;
			}
		}

		// Team 2 gets the orange prefab and label, centred at (70, -70).
		team=2;
		
		x = 70f;
		z = -70f;
		
		for (int j=0;j<MATES;j++) {
			float x2 = x + radius * Mathf.Sin (j*2*Mathf.PI/MATES);
			float z2 = z + radius * Mathf.Cos (j*2*Mathf.PI/MATES);
			float y2 = 0;
			string script = string.Empty;
			
			string name = names [team];
			string name_rep = name.Length>13? name.Substring(0,13) : name; 
			orange_name.GetComponent<TextMeshProUGUI> ().text = "<color=orange>"+ name_rep +"</color>";
			
			string script_path = PATH;
			if (name[0] == '$') {
				TextAsset file = Resources.Load("MoonSharp/Scripts/default.txt") as TextAsset;
				script = file.text;
			} else {
				bool downloaded = false;
				if (name[0] == '*') {
					downloaded = true;
					script_path = OTHERPATH;
					name = name.Substring (1,name.Length-1);
				}
				string path = System.IO.Path.Combine(script_path, name + '.' + EXT);
				if (System.IO.File.Exists(path)) {
					script = (downloaded) ? reloadDownloaded(path) : System.IO.File.ReadAllText(path);
				}
			}
			
			if (initialized) {
				bots[team*MATES+j].init(name, script, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat());
			} else {
				Bot bot = bots [team*MATES + j] = new Bot (this, name, script, team, j, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat(), Instantiate(ORANGE), Instantiate(MUZZLE));
				things[cnt++] = bot;
			}
		}
		// Team 3 gets the cyan prefab and the blue HUD label, centred at (-70, 70).
		team=3;
		
		x = -70f;
		z = 70f;
		
		for (int j=0;j<MATES;j++) {
			float x2 = x + radius * Mathf.Sin (j*2*Mathf.PI/MATES);
			float z2 = z + radius * Mathf.Cos (j*2*Mathf.PI/MATES);
			float y2 = 0;
			string script = string.Empty;
			
			string name = names [team];
			string name_rep = name.Length>13? name.Substring(0,13) : name; 
			blue_name.GetComponent<TextMeshProUGUI> ().text = "<color=blue>"+ name_rep +"</color>";
			
			string script_path = PATH;
			if (name[0] == '$') {
				TextAsset file = Resources.Load("MoonSharp/Scripts/default.txt") as TextAsset;
				script = file.text;
			} else {
				bool downloaded = false;
				if (name[0] == '*') {
					downloaded = true;
					script_path = OTHERPATH;
					name = name.Substring (1,name.Length-1);
				}
				string path = System.IO.Path.Combine(script_path, name + '.' + EXT);
				if (System.IO.File.Exists(path)) {
					script = (downloaded) ? reloadDownloaded(path) : System.IO.File.ReadAllText(path);
				}
			}
			
			if (initialized) {
				bots[team*MATES+j].init(name, script, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat());
			} else {
				Bot bot = bots [team*MATES + j] = new Bot (this, name, script, team, j, x2, y2, z2, 2*Mathf.PI*mtRandom.NextFloat(), Instantiate(CYAN), Instantiate(MUZZLE));
				things[cnt++] = bot;
			}
		}

		// The animators follow the current timeScale, which carries over from the previous game.
		for (int j=0;j<BOTS;j++) {
			Bot bot = bots[j];
			Animator animator = bot.obj.GetComponent<Animator>();
			animator.speed = timeScale;
		}

		// Power-ups come in groups of four per kind. Slot m*4 gets its own position, and slots
		// m*4+1 to +3 mirror it to (-x,-z), (x,-z) and (-x,z), one per quadrant. A first power-up
		// at (30, y, 20) puts the others at (-30, y, -20), (30, y, -20) and (-30, y, 20).
		Thing.Kind[] kinds = {Thing.Kind.PW_ENERGY, Thing.Kind.PW_ARMOR, Thing.Kind.PW_BULLETS, Thing.Kind.PW_MEDIKIT};
		for (int m=0;m<kinds.Length;m++) {
			if (initialized) {
				powerups[m*TEAMS].init();
				Vector3 v = powerups[m*TEAMS].pos;
				powerups[m*TEAMS+1].pos.Set(-v.x,v.y,-v.z);
				powerups[m*TEAMS+2].pos.Set(v.x,v.y,-v.z);
				powerups[m*TEAMS+3].pos.Set(-v.x,v.y,v.z);
			} else {
				Powerup p = powerups [m*TEAMS] = new Powerup (this, kinds[m]);
				things[cnt++] = p;

				Vector3 v = powerups[m*TEAMS].pos;
				p = powerups [m*TEAMS+1] = new Powerup (this, kinds[m], -v.x, v.y, -v.z);
				things[cnt++] = p;
				p = powerups [m*TEAMS+2] = new Powerup (this, kinds[m], v.x, v.y, -v.z);
				things[cnt++] = p;
				p = powerups [m*TEAMS+3] = new Powerup (this, kinds[m], -v.x, v.y, v.z);
				things[cnt++] = p;
			}
		}

		// From now on, restarts reuse the pooled objects instead of creating new ones.
		initialized = true;
	}

	/// <summary>
	/// While result is above -2 the match is over. The first such frame enters WAIT, shows the
	/// winner and freezes the camera and animations. In WAIT only the exit key works: it returns to
	/// the menu and resets result to -2. Otherwise keys change the time scale, toggle pause or
	/// switch between game and menu, and then the current mode is updated.
	/// </summary>
	void Update() {
		if (result > -2) {
			if (mode == Sim.Mode.WAIT) {
				if (Input.GetButtonUp("*key exit")) {
					gamePaused = false;
					gamePlaying = false;

					mode = Sim.Mode.MENU;
					finalResult.SetActive(false);
					hudMenu.SetActive(true);
					hudGame.SetActive(false);
					Text txt = playButton.transform.Find("Text").GetComponent<Text>();
					txt.text = "<b>PLAY</b>";

					result = -2;
				}
				return;
			} 

			mode = Sim.Mode.WAIT;

			string winner;
			Color col = Color.white;
			if (result == -1) {
				winner = "Nobody";
			} else {
				switch (result) {
				case 0:
				default:
					winner = red_name.GetComponent<TextMeshProUGUI>().text;
					col = Color.red;
					break;
				case 1:
					winner = gold_name.GetComponent<TextMeshProUGUI>().text;
					col = Color.yellow;
					break;
				case 2:
					winner = orange_name.GetComponent<TextMeshProUGUI>().text;
					col = new Color(1f, 0.5f, 0);
					break;
				case 3:
					winner = blue_name.GetComponent<TextMeshProUGUI>().text;
					col = Color.blue;
					break;
				}
				// The winner text is a HUD label such as "<color=red>alpha</color>". Taking the
				// text between the first '>' and the last '<' yields "alpha".
				int start = winner.IndexOf('>');
				int end = winner.LastIndexOf('<');
				winner = winner.Substring(start+1, end-start-1);
			}
			theWinner.GetComponent<TextMeshProUGUI>().text = winner;
			theWinner.GetComponent<TextMeshProUGUI>().color = col;

			finalResult.SetActive(true);
			gamePaused = true;

			CAMERA.GetComponent<GhostCamera>().setGame(false);
			
			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				Animator animator = bot.obj.GetComponent<Animator>();
				animator.speed = 0;
			}

			return;
		}

		if (Input.GetButtonUp("*time doubled")) {
			freezeTime = false;
			// Doubling from 1 gives 2, 4, 8 and then stays at 8, and the label reads "x 8".
			timeScale *= 2;
			if (timeScale > 8) {
				timeScale = 8;
			}
			timeMultiplier.GetComponent<TextMeshProUGUI>().text = (timeScale>=1) ? "x "+(int)timeScale : "/ "+(int)(1/timeScale);

			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				Animator animator = bot.obj.GetComponent<Animator>();
				animator.speed = timeScale;
			}
		} else if (Input.GetButtonUp("*time normal")) {
			freezeTime = false;
			timeScale = 1;
			timeMultiplier.GetComponent<TextMeshProUGUI>().text = "x 1";

			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				Animator animator = bot.obj.GetComponent<Animator>();
				animator.speed = timeScale;
			}
		} else if (Input.GetButtonUp("*time halved")) {
			freezeTime = false;
			// Halving from 1 gives 0.5, 0.25, 0.125 and then stays there. The label reads "/ 8"
			// because 1/0.125 is 8.
			timeScale /= 2;
			if (timeScale < 0.125f) {
				timeScale = 0.125f;
			}
			timeMultiplier.GetComponent<TextMeshProUGUI>().text = (timeScale>=1) ? "x "+(int)timeScale : "/ "+(int)(1/timeScale);

			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				Animator animator = bot.obj.GetComponent<Animator>();
				animator.speed = timeScale;
			}
		} else if (Input.GetButtonUp("*key pause")) {
			// Pause stops simulate and the animators, but HUD refreshes still run.
			freezeTime = !freezeTime;
			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				Animator animator = bot.obj.GetComponent<Animator>();
				animator.speed = (freezeTime) ? 0 : timeScale;
			}
			if (freezeTime) {
				timeMultiplier.GetComponent<TextMeshProUGUI>().text = "paused";
			}else {
				timeMultiplier.GetComponent<TextMeshProUGUI>().text = (timeScale>=1) ? "x "+(int)timeScale : "/ "+(int)(1/timeScale);
			}
		} else if (Input.GetButtonUp("*key exit")) {
			// While a game exists, exit toggles between game and menu. From the menu it resumes
			// and keeps any time pause; from the game it opens the menu with gamePaused set, which
			// lets the play button stop the game. With no game, it quits only when the play button
			// reads PLAY.
			if (gamePaused) {
				gamePaused = false;

				mode = Sim.Mode.GAME;
				CAMERA.GetComponent<GhostCamera>().setGame(true);
				hudMenu.SetActive(false);
				hudGame.SetActive(true);

				for (int i=0;i<BOTS;i++) {
					Bot bot = bots[i];
					Animator animator = bot.obj.GetComponent<Animator>();
					animator.speed = (freezeTime) ? 0 : timeScale;
				}
			} else {
				if (gamePlaying) {
					gamePaused = true;

					mode = Sim.Mode.MENU;
					CAMERA.GetComponent<GhostCamera>().setGame(false);
					hudMenu.SetActive(true);
					hudGame.SetActive(false);
					
					for (int i=0;i<BOTS;i++) {
						Bot bot = bots[i];
						Animator animator = bot.obj.GetComponent<Animator>();
						animator.speed = 0;
					}
				} else {
					Text txt = playButton.transform.Find("Text").GetComponent<Text>();
					if (txt.text.CompareTo("<b>PLAY</b>") == 0) {
						Application.Quit();
					}
				}
			}
		}
		
		// WAIT falls to the default case, which calls the empty updateMenu.
		switch (mode) {
		case Sim.Mode.MENU:
		default:
			updateMenu();
			break;
		case Sim.Mode.GAME:
			updateGame();
			break;
		}
	}

	void updateMenu() {
	}

	/// <summary>
	/// Accumulates scaled frame time and runs as many DT steps as it covers. A 0.05-second frame at
	/// x1 runs two steps and carries 0.01 seconds; at x8 the same frame runs twenty steps. The HUD
	/// refresh runs once per second of real time, regardless of timeScale.
	/// </summary>
	void updateGame()
	{
		time += Time.deltaTime*timeScale;
		while(time >= DT){
			time -= DT;
			simulate(DT);
		}

		hudTime -= Time.deltaTime;
		if (hudTime < 0) {
			hudTime = HUD_TIME;
			// A cur_time of 75.3 gives "1:15", and seconds below 10 get a leading zero.
			int t = (int)(cur_time / 60);
			int s = (int)(cur_time % 60);
			elapsedTime.GetComponent<TextMeshProUGUI>().text = t + ((s<10) ? ":0" : ":")+s;

			// sum up the team stats
			for (int i=0;i<TEAMS;i++) {
				old_energy[i] = _energy[i];
				old_health[i] = _health[i];
				old_armor[i] = _armor[i];
				old_shots[i] = _shots[i];
				_energy[i] = _health[i] = _armor[i] = _shots[i] = 0;
			}

			// Only active bots are counted, so a team's sums fall as its mates die.
			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				if (!bot.active)
					continue;
				int k = bot.team;
				_energy[k] += bot.energy;
				_health[k] += bot.health;
				_armor[k] += bot.armor;
				_shots[k] += bot.gunload;
			}

			// team 0
			int j = 0;
			// A label is rewritten only when its sum changed since the previous refresh, which
			// avoids rebuilding text every second.
			if (old_energy[j] != _energy[j]) {
				red_energy.GetComponent<TextMeshProUGUI>().text = "<color=red>ENERGY:</color> "+num(_energy[j]);
			}
			if (old_health[j] != _health[j]) {
				red_health.GetComponent<TextMeshProUGUI>().text = "<color=red>HEALTH:</color> "+num(_health[j]);
			}
			if (old_armor[j] != _armor[j]) {
				red_armor.GetComponent<TextMeshProUGUI>().text = "<color=red> ARMOR:</color> "+num(_armor[j]);
			}
			if (old_shots[j] != _shots[j]) {
				red_bullets.GetComponent<TextMeshProUGUI>().text = "<color=red> SHOTS:</color> "+num(_shots[j]);
			}

			// team 1
			j = 1;
			if (old_energy[j] != _energy[j]) {
				gold_energy.GetComponent<TextMeshProUGUI>().text = "<color=yellow>ENERGY:</color> "+num(_energy[j]);
			}
			if (old_health[j] != _health[j]) {
				gold_health.GetComponent<TextMeshProUGUI>().text = "<color=yellow>HEALTH:</color> "+num(_health[j]);
			}
			if (old_armor[j] != _armor[j]) {
				gold_armor.GetComponent<TextMeshProUGUI>().text = "<color=yellow> ARMOR:</color> "+num(_armor[j]);
			}
			if (old_shots[j] != _shots[j]) {
				gold_bullets.GetComponent<TextMeshProUGUI>().text = "<color=yellow> SHOTS:</color> "+num(_shots[j]);
			}

			// team 2
			j = 2;
			if (old_energy[j] != _energy[j]) {
				orange_energy.GetComponent<TextMeshProUGUI>().text = "<color=orange>ENERGY:</color> "+num(_energy[j]);
			}
			if (old_health[j] != _health[j]) {
				orange_health.GetComponent<TextMeshProUGUI>().text = "<color=orange>HEALTH:</color> "+num(_health[j]);
			}
			if (old_armor[j] != _armor[j]) {
				orange_armor.GetComponent<TextMeshProUGUI>().text = "<color=orange> ARMOR:</color> "+num(_armor[j]);
			}
			if (old_shots[j] != _shots[j]) {
				orange_bullets.GetComponent<TextMeshProUGUI>().text = "<color=orange> SHOTS:</color> "+num(_shots[j]);
			}

			// team 3
			j = 3;
			if (old_energy[j] != _energy[j]) {
				blue_energy.GetComponent<TextMeshProUGUI>().text = "<color=blue>ENERGY:</color> "+num(_energy[j]);
			}
			if (old_health[j] != _health[j]) {
				blue_health.GetComponent<TextMeshProUGUI>().text = "<color=blue>HEALTH:</color> "+num(_health[j]);
			}
			if (old_armor[j] != _armor[j]) {
				blue_armor.GetComponent<TextMeshProUGUI>().text = "<color=blue> ARMOR:</color> "+num(_armor[j]);
			}
			if (old_shots[j] != _shots[j]) {
				blue_bullets.GetComponent<TextMeshProUGUI>().text = "<color=blue> SHOTS:</color> "+num(_shots[j]);
			}
		}
	}

	/// <summary>
	/// Left-pads the truncated integer to width four: 7 gives "   7", 42 gives "  42", 512 gives "
	/// 512", and values of 1000 or more get no padding.
	/// </summary>
	public static string num(float val) {
		return ((val<1000)?((val<100)?((val<10)?"   ":"  "):" "):string.Empty) + (int)val;
	}

	/// <summary>
	/// Runs after the Animator each frame, so the torso and head rotations by gundir and headdir,
	/// converted from radians to degrees, add to the pose the animation set for that frame.
	/// </summary>
	void LateUpdate() {
		if (mode == Sim.Mode.GAME) {
			for (int i=0;i<BOTS;i++) {
				Bot bot = bots[i];
				if (bot.active) {
					bot.torso.Rotate(Vector3.up*bot.gundir*180/Mathf.PI);
					bot.head.Rotate(Vector3.up*bot.headdir*180/Mathf.PI);
				}
			}
		}
	}

	/// <summary>
	/// Performs one fixed step. It advances the clock, shrinks the gas circle, runs each active
	/// bot's script and then its movement, damages bots outside the circle, moves bullets and
	/// power-ups, and resolves contacts. A bot whose execute returns false dies at once and skips
	/// movement and gas damage for that step.
	/// </summary>
	void simulate(float dt) {
		if (freezeTime)
			return;
			
		cur_time += dt;

		// The radius stops at 0, after which any bot with a nonzero dist2 takes gas damage.
		arena.gazRadius -= arena.GAZ_SPEED*dt;
		if (arena.gazRadius < 0)
			arena.gazRadius = 0;

		_gazScale.x = _gazScale.z = arena.gazRadius*2;
		GAZ.transform.localScale = _gazScale;
		
		for (int i=0;i<BOTS;i++) {
			Bot bot = bots[i];
			if (!bot.active) continue;

			if (!bot.execute(dt)) {
				bot.die (null);
				continue;
			}
			bot.simulate(dt);

			// check oustide circle
			if (bot.dist2() > arena.gazRadius*arena.gazRadius) {
				bot.health -= arena.GAZ_DAMAGE*dt;
				if (bot.health <= 0) {
					bot.health = 0;
					bot.die (null);
				}
			}
		}
		for (int i=0;i<BULLETS;i++) {
			Bullet bullet = bullets[i];
			if (!bullet.active) continue;
			bullet.simulate(dt);
		}
		for (int i=0;i<POWERUPS;i++) {
			Powerup pwup = powerups[i];
			if (!pwup.active) continue;
			pwup.simulate(dt);
		}

		// Sorting by x lets the pair loop stop once two entries are farther apart in x than
		// Thing.LARGEST, so only neighbours along x are tested. Inactive entries stay in the array
		// and are skipped.
		Array.Sort(things, (t1,t2) => t1.pos.x.CompareTo(t2.pos.x));

		for (int i=0;i<THINGS-1;i++) {
			Thing th1 = things[i];
			if (!th1.active)
				continue;
			for (int j=i+1;j<THINGS;j++) {
				Thing th2 = things[j];
				if (!th2.active)
					continue;
				// The array is sorted, so every later j is at least this far away in x, and the
				// inner loop can break instead of continuing.
				if (th2.pos.x-th1.pos.x > Thing.LARGEST)
					break;

				Bot bot;
				Thing th; 
				// Bot-bot contacts stop both bots. Other pairs are arranged so that bot is the bot
				// and th is the other thing; pairs with no bot, such as two bullets, are ignored.
				if (th1.kind == Thing.Kind.BOT) {
					if (th2.kind == Thing.Kind.BOT) {
						if (th1.collision12(th2)) {
							Bot b1 = (Bot)th1;
							b1.backStop();
							b1.touched = Thing.Kind.BOT;
							Bot b2 = (Bot)th2;
							b2.backStop();
							b2.touched = Thing.Kind.BOT;
						}
						continue;
					} else {
						bot = (Bot)th1;
						th = th2;
					}
				} else {
					if (th2.kind == Thing.Kind.BOT) {
						bot = (Bot)th2;
						th = th1;
					} else
						continue;
				}

				if (th.kind == Thing.Kind.BULLET) {
					Bullet b = (Bullet)th;

					// A bullet never hits the bot that fired it. On a hit the bullet is
					// deactivated, and its hit effect is placed at the bullet's position, turned
					// 180 degrees to face back along its path.
					if (bot != b.bot && b.collision(bot)) {
						bot.touched = Thing.Kind.BULLET;
						b.obj.SetActive(false);
						b.active = false;
						bot.hit(b);
						b.hit.transform.position = b.obj.transform.position;
						Vector3 v = b.obj.transform.eulerAngles;
						v.y += 180f;
						b.hit.transform.eulerAngles = v;
						b.hit.SetActive(true);
						b.hit.GetComponent<ParticleSystem>().Play();
					}
				} else {
					Powerup p = (Powerup)th;

					// Only a power-up resting at MIN_HEIGHT can be collected. After pickup it
					// moves to MAX_HEIGHT at a new spot, so it cannot be taken again until its y
					// equals MIN_HEIGHT.
					if (p.pos.y == Powerup.MIN_HEIGHT && p.collision(bot)) {
						bot.touched = p.kind;
						p.plasma.SetActive(true);
						p.plasma.transform.position = p.pos;
						p.plasma.GetComponent<ParticleSystem>().Play();
						int cnt;
						// Up to five random spots inside the square bounding the gas circle are
						// tried. The first one free of arena collision is kept; after five tries
						// the last spot is kept even if it collides.
						for (cnt=5;;) {
							p.pos.x = (mtRandom.NextFloat()*2-1) * arena.gazRadius;
							p.pos.z = (mtRandom.NextFloat()*2-1) * arena.gazRadius;
							if (--cnt<=0 || !arena.collision(p.pos,Powerup.SIZE))
								break;
						}
						p.pos.y = Powerup.MAX_HEIGHT;

						// Each pickup adds its amount and clamps at the bot's maximum. For bullets
						// the amount is truncated to an int first.
						switch (p.kind) {
						case Thing.Kind.PW_ENERGY:
							bot.energy += p.amount;
							if (bot.energy > bot.maxenergy)
								bot.energy = bot.maxenergy;
							break;
						case Thing.Kind.PW_ARMOR:
							bot.armor += p.amount;
							if (bot.armor > bot.maxarmor)
								bot.armor = bot.maxarmor;
							break;
						case Thing.Kind.PW_MEDIKIT:
							bot.health += p.amount;
							if (bot.health > bot.maxhealth)
								bot.health = bot.maxhealth;
							break;
						case Thing.Kind.PW_BULLETS:
							bot.gunload += (int)p.amount;
							if (bot.gunload > bot.gunmaxload)
								bot.gunload = bot.gunmaxload;
							break;
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Takes the first inactive bullet slot and fires it from the bot's position in the body
	/// direction plus the gun direction, passing bot.vel times DT*5, which is 0.1. It then spends
	/// one round. If all 128 slots are active, nothing fires and gunload is unchanged.
	/// </summary>
	public void shootBullet(Bot bot) {
		for (int k=0;k<BULLETS;k++) {
			Bullet b = bullets[k];
			if (b.active)
				continue;
			
			b.active = true;
			b.Set(bot.pos, bot.dir+bot.gundir, bot.vel*DT*5.0f, bot);
			bot.gunload--;
			break;
		}
	}

}
