// Plain stand-in for the Unity player that runs the game. It builds, as placeholders, the objects
// the game's scene would hold (one for each Sim field, named as the field; prefabs kept inactive
// under "Prefabs"), calls Start, then each frame Update, OnAnimatorIK and LateUpdate on the
// components of active objects, prints an exception as Unity's console does and goes on, and takes
// typed commands, one a line, until end of input, "quit" or Application.Quit (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VolumetricLines;

/// <summary>
/// Stands in for the engine loop as a synchronization context, so answers posted from other threads
/// run at the start of a later frame, on the thread that runs the frames.
/// </summary>
public class Player : SynchronizationContext {
	public static float FRAME = 0.02f;

	public Sim sim;
	public Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();

	private TextWriter output;
	private HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
	private ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
	private int pending;

	public static void Main() {
		Player player = new Player(Console.Out);
		string line;
		while (!Application.quitRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
			player.Command(line);
	}

	/// <summary>
	/// Builds the scene and runs its first frame, which starts the game.
	/// </summary>
	public Player(TextWriter _output) {
		output = _output;
		GameObject.scene.Clear();
		Input.held.Clear();
		Input.released.Clear();
		Input.axes.Clear();
		Application.quitRequested = false;
		Time.deltaTime = FRAME;
		SetSynchronizationContext(this);

		GameObject menu = make("hudMenu", null);
		GameObject edit = make("editWindow", menu);
		GameObject upload = make("uploadWindow", menu);
		GameObject game = make("hudGame", null);
		make("finalResult", null).SetActive(false);
		foreach (string n in new string[] {"textArea", "fileName"})
			make(n, edit).AddComponent<InputField>();
		foreach (string n in new string[] {"userField", "passField"})
			make(n, upload).AddComponent<InputField>();
		make("seedField", menu).AddComponent<InputField>();
		make("openDropdown", edit).AddComponent<Dropdown>();
		make("uploadDropdown", upload).AddComponent<Dropdown>();
		for (int t=1; t<=4; t++)
			make("team" + t + "Dropdown", menu).AddComponent<Dropdown>();
		make("editStatus", edit).AddComponent<Text>();
		make("uploadStatus", upload).AddComponent<Text>();
		make("loadRepoStatus", menu).AddComponent<Text>();
		button("loadButton", edit, "Load");
		button("saveButton", edit, "Save");
		button("doUpload", upload, "Upload");
		button("playButton", menu, "<b>PLAY</b>");
		button("editButton", menu, "Edit");
		button("uploadButton", menu, "Upload");
		button("loadRepoButton", menu, "Load repo");
		foreach (string team in new string[] {"red", "gold", "orange", "blue"})
			foreach (string n in new string[] {"name", "mates", "kills", "energy", "health", "armor", "bullets"})
				make(team + "_" + n, game).AddComponent<TextMeshProUGUI>();
		foreach (string n in new string[] {"elapsedTime", "timeMultiplier", "debugLine"})
			make(n, game).AddComponent<TextMeshProUGUI>();
		make("theWinner", objects["finalResult"]).AddComponent<TextMeshProUGUI>();

		GameObject cam = make("CAMERA", null);
		cam.transform.position = new Vector3(80f, 20f, 0f);
		cam.AddComponent<Camera>();
		cam.AddComponent<GhostCamera>().terrain = make("terrain", null);
		make("GAZ", null).SetActive(false);

		GameObject prefabs = make("Prefabs", null);
		prefabs.SetActive(false);
		foreach (string n in new string[] {"RED", "GOLD", "ORANGE", "CYAN"}) {
			GameObject model = make(n, prefabs);
			model.AddComponent<Animator>();
			GameObject part = model;
			foreach (string p in "Armature/VBOT_:Hips/VBOT_:Spine/VBOT_:Spine1/VBOT_:Spine2/VBOT_:Neck".Split('/'))
				part = make(p, part);
			GameObject hand = make("handTarget", model);
			hand.transform.localPosition = new Vector3(-0.2f, 1.3f, 0.5f);
			model.AddComponent<IKControl>().handObj = hand.transform;
		}
		make("BULLET", prefabs).AddComponent<VolumetricLineBehavior>();
		foreach (string n in new string[] {"MUZZLE", "IMPACT", "HIT", "PLASMA"})
			make(n, prefabs).AddComponent<ParticleSystem>();
		foreach (string n in new string[] {"PW_ENERGY", "PW_ARMOR", "PW_BULLETS", "PW_MEDIKIT"})
			make(n, prefabs).AddComponent<FacingSprite>().m_Camera = cam.GetComponent<Camera>();

		sim = make("Sim", null).AddComponent<Sim>();
		foreach (FieldInfo field in typeof(Sim).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
			if (field.FieldType == typeof(GameObject))
				field.SetValue(sim, objects[field.Name]);
		Frame();
	}

	private GameObject make(string name, GameObject parent) {
		GameObject go = new GameObject(name);
		if (parent != null)
			go.transform.parent = parent.transform;
		return objects[name] = go;
	}

	private void button(string name, GameObject parent, string label) {
		make(name, parent).AddComponent<Button>();
		make("Text", objects[name]).AddComponent<Text>().text = label;
	}

	/// <summary>
	/// One frame: the answers that came in, then Start, Update, OnAnimatorIK and LateUpdate. While
	/// an answer is still to come, frames take their real time.
	/// </summary>
	private void Frame() {
		// Otherwise frames run back to back, as fast as the machine allows, while Time.deltaTime
		// stays at FRAME; in Unity, deltaTime follows the real time each frame took.
		if (pending > 0)
			Thread.Sleep((int)(FRAME*1000));
		Action answer;
		while (posted.TryDequeue(out answer))
			guard(answer);
		foreach (string method in new string[] {"Start", "Update", "OnAnimatorIK", "LateUpdate"})
			foreach (GameObject go in GameObject.scene.ToArray())
				if (go.activeInHierarchy)
					foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
						if (method == "Start" ? started.Add(b) : started.Contains(b))
							call(b, method);
	}

	private void call(MonoBehaviour b, string method) {
		MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (m != null)
			guard(() => m.Invoke(b, m.GetParameters().Length == 0 ? null : new object[] {0}));
	}

	private void guard(Action action) {
		try {
			action();
		} catch (Exception e) {
			if (e is TargetInvocationException)
				e = e.InnerException;
			output.WriteLine(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
		}
	}

	public override void Post(SendOrPostCallback d, object state) {
		posted.Enqueue(() => d(state));
	}

	public override void OperationStarted() {
		Interlocked.Increment(ref pending);
	}

	public override void OperationCompleted() {
		Interlocked.Decrement(ref pending);
	}

	/// <summary>
	/// Runs frames for the given seconds, or until the game quits.
	/// </summary>
	private void Wait(float seconds) {
		for (int f=(int)Math.Round(seconds/FRAME); f>0 && !Application.quitRequested; f--)
			Frame();
	}

	public void Command(string line) {
		string[] w = line.Trim().Split(' ', 3);
		string args = line.Trim().Substring(w[0].Length).Trim();
		GameObject go = w.Length > 1 && objects.ContainsKey(w[1]) ? objects[w[1]] : null;
		float n;
		switch (w[0]) {
		case "click":
			if (go == null || !go.activeInHierarchy || go.GetComponent<Button>() == null)
				output.WriteLine(args + " is not on screen");
			else
				guard(() => go.GetComponent<Button>().onClick.Invoke());
			return;
		case "type":
			if (go != null && go.GetComponent<InputField>() != null) {
				guard(() => go.GetComponent<InputField>().text = w.Length > 2 ? w[2].Replace("\\n", "\n") : "");
				return;
			}
			break;
		case "pick":
			if (go != null && go.GetComponent<Dropdown>() != null && w.Length > 2 && float.TryParse(w[2], out n)) {
				go.GetComponent<Dropdown>().value = (int)n;
				return;
			}
			break;
		case "key":
			int last = args.LastIndexOf(' ');
			string button = args;
			float seconds = FRAME;
			if (last > 0 && float.TryParse(args.Substring(last+1), out n)) {
				button = args.Substring(0, last);
				seconds = n;
			}
			Input.held.Add(button);
			Wait(Math.Max(seconds, FRAME));
			Input.held.Remove(button);
			Input.released.Add(button);
			Frame();
			Input.released.Remove(button);
			return;
		case "mouse":
			string[] d = args.Split(' ');
			float dx, dy;
			if (d.Length == 2 && float.TryParse(d[0], out dx) && float.TryParse(d[1], out dy)) {
				Input.axes["Mouse X"] = dx;
				Input.axes["Mouse Y"] = dy;
				Frame();
				Input.axes.Clear();
				return;
			}
			break;
		case "wait":
			if (w.Length > 1 && float.TryParse(w[1], out n)) {
				Wait(n);
				return;
			}
			break;
		case "show":
			show();
			return;
		case "":
			return;
		}
		output.WriteLine("commands: click NAME | type NAME TEXT | pick NAME N | key BUTTON [SECONDS] | mouse DX DY | wait SECONDS | show | quit");
	}

	/// <summary>
	/// Prints each UI object on screen with its text, input text or options (the chosen one in
	/// brackets), and where the camera is.
	/// </summary>
	private void show() {
		foreach (GameObject go in GameObject.scene) {
			if (!go.activeInHierarchy)
				continue;
			string name = go.name == "Text" ? go.transform.parent.gameObject.name : go.name;
			Text text = go.GetComponent<Text>();
			InputField field = go.GetComponent<InputField>();
			TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
			Dropdown dd = go.GetComponent<Dropdown>();
			if (text != null)
				output.WriteLine(name + ": " + text.text);
			else if (field != null)
				output.WriteLine(name + ": " + field.text.Replace("\n", "\\n"));
			else if (tmp != null)
				output.WriteLine(name + ": " + tmp.text);
			else if (dd != null)
				output.WriteLine(name + ":" + string.Concat(dd.options.ConvertAll(o => dd.options[dd.value] == o ? " [" + o.text + "]" : " " + o.text)));
		}
		output.WriteLine("CAMERA at " + objects["CAMERA"].transform.position);
	}
}
