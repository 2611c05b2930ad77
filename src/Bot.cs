/*
 * Runs one scripted combat robot: its Lua source is compiled by MoonSharp in a hard sandbox, the
 * x_ methods are exposed as script globals, and main() runs as a coroutine that yields on its own
 * every 50 instructions. Script calls only read state or record requests in the cmd_ fields and
 * cmd_shoot. Each step, execute resumes the script once and simulate applies those requests with
 * rate limits: firing, gun and head turning, one speed gear at a time, movement with energy use,
 * and body turning. hit and die apply damage and update team counts, the UI labels and the match
 * result, and init resets everything so a bot can be reused.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.IO;

using TMPro;

using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

public class Bot : Thing {

	/// <summary>
	/// Radius handed to the base Thing; the arena collision test in simulate uses twice this value.
	/// </summary>
	public static float SIZE = 0.4f;
	/// <summary>
	/// A quarter turn per second, so turning through pi radians takes two seconds.
	/// </summary>
	public static float ANGSPEED = (float)(Math.PI/2.0); // rad/sec
	/// <summary>
	/// Minimum seconds between speed gear changes; the first change happens at once, so going from
	/// stop to sprint takes at least 4 seconds.
	/// </summary>
	public static float MOVE_TIME = 2f;
	public static float SHOOT_TIME = 2f;
	public static float SPEED_WALK = 1.7f;
	public static float SPEED_RUN = 3.5f;
	public static float SPEED_SPRINT = 5f;
	/// <summary>
	/// Energy needed to shift up to run or sprint; shifting down never needs it.
	/// </summary>
	public static float MIN_ENERGY = 5f;

	public static float GUN_SPEED = ((float)Math.PI)/2f;
	/// <summary>
	/// Gun offset from the body is clamped to plus or minus this, a 45 degree swing each way.
	/// </summary>
	public static float GUN_MAXDIR = ((float)Math.PI) / 4f;

	public static float HEAD_SPEED = ((float)Math.PI) / 2f;
	public static float HEAD_MAXDIR = ((float)Math.PI) / 4f;

	public static int RADIO_SLOTS = 16;

	/// <summary>
	/// Upper bound on the half-angle used by x_watch, so the widest cone is 90 degrees.
	/// </summary>
	public static float MAX_VIEW = (float)(Math.PI/4.0); // rad

	public GameObject obj;
	public GameObject muzzle;

	// status
	public float vel;
	public float dir;
	/// <summary>
	/// These pairs cache x_sight and x_aim against sim.cur_time; -1 marks that no value is cached.
	/// </summary>
	public float _sight_value = 0f;
	public float _sight_time = -1f;
	public float _aim_value = 0f;
	public float _aim_time = -1f;
	public float energy = 100f;
	public float maxenergy = 100f;
	public float health = 100f;
	public float maxhealth = 100f;
	public float armor = 0f;
	public float maxarmor = 100f;
	public int gunload = 50;
	public int gunmaxload = 50;

	// position when last running
	public Vector3 oldPos;

	private Script script;
	private string scriptName;

	private bool isRotLeft;
	private bool isRotRight;

	/// <summary>
	/// Set to false once main returns, throws, or is missing; execute then stops resuming the
	/// script.
	/// </summary>
	private Boolean running = true;

	public int id;
	public int team;

	/// <summary>
	/// cmd_ fields are requests written by script calls and applied gradually in simulate.
	/// </summary>
	public float cmd_dir; // command
	public float cmd_vel; // command
	/// <summary>
	/// Countdown in seconds until the next speed gear change is allowed.
	/// </summary>
	public float vel_time;

	public bool cmd_shoot = false;
	/// <summary>
	/// Shot cooldown left; x_shoot refuses to fire while it is above zero.
	/// </summary>
	public float shoot_time = 0f;

	public static float SPEED_STOP = 0f;

	private DynValue coroutine;

	public float cmd_gundir;
	public float gundir;

	public float cmd_headdir;
	public float headdir;

	/// <summary>
	/// Kind of the last thing touched, kept until the script reads it with getTouch.
	/// </summary>
	public Thing.Kind touched;

	public Bot(Sim _sim, string scriptName, string source, int _team, int _id, float px, float py, float pz, float d, GameObject _obj, GameObject _muz)
	: base(_sim, px, py, pz, Bot.SIZE) {

		kind = Thing.Kind.BOT;

		team = _team;
		id = _id;
		obj = _obj;
		muzzle = _muz;

		// Get body parts
		torso = obj.transform.Find("Armature/VBOT_:Hips/VBOT_:Spine"); // torso forward direction
		head = obj.transform.Find("Armature/VBOT_:Hips/VBOT_:Spine/VBOT_:Spine1/VBOT_:Spine2/VBOT_:Neck");

		// Called last so that torso and head are already set when state is reset.
		init(scriptName, source, px, py, pz, d);
	}

	public Transform torso;
	public Transform head;

	public void init(string _scriptName, string source, float px, float py, float pz, float d) {
		
		active = true;

		scriptName = _scriptName;

		pos.Set(px, py, pz);

		cmd_dir = dir = d;

		obj.transform.position = pos;
		// Unity takes degrees; since movement uses Sin for x and Cos for z, a dir of 0 faces +z,
		// which matches a zero Y rotation.
		obj.transform.eulerAngles = new Vector3(0, (float)(d*180/Math.PI), 0);

		// Properly initializes static vars
		oldPos.x = pos.x;
		oldPos.y = pos.y;
		oldPos.z = pos.z;


		obj.SetActive(true);

		obj.GetComponent<Animator>().speed = 1f;
		setTrigger("stop");
		obj.GetComponent<Animator>().Play("assault_combat_idle_aim");

		cmd_vel = vel = 0f;
		vel_time = 0f;

		cmd_shoot = false;
		shoot_time = 0f;

		cmd_gundir = 0f;
		gundir = 0f;

		cmd_headdir = 0f;
		headdir = 0f;

		touched = Thing.Kind.NOTHING;

		_sight_time = -1f;
		_aim_time = -1f;

		energy = 100f;
		maxenergy = 100f;

		health = 100f;
		maxhealth = 100f;

		armor = 0f;
		maxarmor = 100f;

		gunload = 50;
		gunmaxload = 50;

		isRotLeft = false;
		isRotRight = false;

		running = true;

		// Clears this bot's own radio slots, so teammates listening read 0 until it broadcasts
		// again.
		for (int c=0; c<RADIO_SLOTS; c++) {
			radioSlots[c] = 0f;
		}

		// The script is built last, and createScript may clear running again if loading fails.
		script = createScript(source);
	}

	public Script createScript(string source) {

		Script bot_script = new Script(CoreModules.Preset_HardSandbox);

		bot_script.Globals["random"] = (Func<float>)(x_random);
		// Replaces math.random so scripts draw from the simulation's shared generator.
		bot_script.DoString("math.random = random");

		bot_script.Globals["getTime"] = (Func<float>)(x_getTime);

		bot_script.Globals["getId"] = (Func<int>)(x_getId);
		bot_script.Globals["getGasRadius"] = (Func<float>)(x_getGasRadius);
		bot_script.Globals["getMates"] = (Func<int>)(x_getMates);
		bot_script.Globals ["getX"] = (Func<float>)(x_getX);
		bot_script.Globals ["getY"] = (Func<float>)(x_getY);
		bot_script.Globals ["stop"] = (Func<float>)(x_stop);
		bot_script.Globals ["walk"] = (Func<float>)(x_walk);
		bot_script.Globals ["run"] = (Func<float>)(x_run);
		bot_script.Globals ["sprint"] = (Func<float>)(x_sprint);
		bot_script.Globals ["getSpeed"] = (Func<float>)(x_getSpeed);
		bot_script.Globals ["dir"] = (Func<float,float>)(x_dir);
		bot_script.Globals ["getDir"] = (Func<float>)(x_getDir);

		bot_script.Globals ["shoot"] = (Func<bool>)(x_shoot);
		bot_script.Globals ["getEnergy"] = (Func<float>)(x_getEnergy);
		bot_script.Globals ["getHealth"] = (Func<float>)(x_getHealth);
		bot_script.Globals ["getArmor"] = (Func<float>)(x_getArmor);
		bot_script.Globals ["getGunLoad"] = (Func<float>)(x_getGunLoad);

		bot_script.Globals ["gunDir"] = (Func<float, float>)(x_gunDir);
		bot_script.Globals["getGunDir"] = (Func<float>)(x_getGunDir);

		bot_script.Globals ["headDir"] = (Func<float, float>)(x_headDir);
		bot_script.Globals["getHeadDir"] = (Func<float>)(x_getHeadDir);

		bot_script.Globals ["sight"] = (Func<float>)(x_sight);
		bot_script.Globals ["aim"] = (Func<float>)(x_aim);
		bot_script.Globals ["watch"] = (Func<float, int, float>)(x_watch);

		bot_script.Globals ["radio"] = (Func<int, float, float>)(x_radio);
		bot_script.Globals ["listen"] = (Func<int, int, float>)(x_listen);
		bot_script.Globals ["getTouch"] = (Func<int>)(x_getTouch);

		bot_script.Globals ["print"] = (Func<string, bool>)(x_print);
		bot_script.Globals ["write"] = (Func<string, bool>)(x_write);

		try {
			// Running the source once only defines its globals; main must be a global function.
			bot_script.DoString(source);
			DynValue main = bot_script.Globals.Get("main");

			if (main.IsNil()) {
				sim.editStatus.GetComponent<Text>().text = team + "|" + id + "|Can't find main() function";
				running = false;
			} else {
				coroutine = bot_script.CreateCoroutine(main);
				// The coroutine is preempted after about 50 instructions, so Resume in execute
				// returns even when the script loops without end.
				coroutine.Coroutine.AutoYieldCounter = 50;
			}
		} catch (InterpreterException ex) {
			// Load and runtime errors at this point are shown as team|id|message, and the bot
			// stops running its script.
			sim.editStatus.GetComponent<Text>().text = team + "|" + id + "|" + ex.DecoratedMessage;
			running = false;
		}

		return bot_script;

	}

	/// <summary>
	/// Returns the cached value when _sight_time equals the current time; otherwise asks the arena
	/// for the free distance along body plus gun plus head direction.
	/// </summary>
	public float x_sight() {
		if (sim.cur_time == _sight_time)
			return _sight_value;
		return _sight_value = sim.arena.sight(pos, dir+gundir+headdir);
	}

	/// <summary>
	/// Casts a ray along the combined direction, tests every other active bot, and keeps the
	/// nearest one ahead whose perpendicular distance is below its size. Example: facing +z, a bot
	/// at dx 0.2, dz 5 gives a perpendicular distance of -0.2, inside 0.4, and a forward distance
	/// of 5. The result is that distance, negated for a teammate, or 0 when no bot is in line or a
	/// wall is nearer.
	/// </summary>
	public float x_aim() {
		if (sim.cur_time == _aim_time)
			return _aim_value;
		_aim_time = sim.cur_time;

		float minDist = 999999f;
		bool mate = false;

		float bullDist;
		for (int k=0; k<Sim.BOTS; k++) {
			Bot otherbot = sim.bots[k];
			if (otherbot.active && otherbot != this) {
				float bullSin = Mathf.Sin(dir + gundir + headdir);
				float bullCos = Mathf.Cos(dir + gundir + headdir);
				bullDist = (otherbot.pos.z - pos.z) * bullSin - (otherbot.pos.x - pos.x) * bullCos;
				if (Mathf.Abs(bullDist) < otherbot.size) {
					bullDist = (otherbot.pos.x - pos.x) * bullSin + (otherbot.pos.z - pos.z) * bullCos;
					if (bullDist > 0) {
						if (bullDist < minDist) {
							minDist = bullDist;
							mate = otherbot.team == team;
						}
					}
				}
			}
		}

		// The starting value still standing means no bot crossed the ray.
		if (minDist == 999999f) // Nobody in the bullet direction
			return _aim_value = 0f;

		// Uses the wall distance along the same ray, so bots behind walls are not reported.
		float sight = x_sight();

		if (minDist > sight) // Couldn't see because of the arena
			return _aim_value = 0f;

		if (mate)
			minDist = -minDist;

		return _aim_value = minDist;
	}

	/// <summary>
	/// Finds the nearest active thing other than this bot that lies inside the cone and that arena
	/// sight reaches. Distances stay squared and are compared to the squared sight, so no square
	/// root is needed.
	/// </summary>
	private Thing getClosestVisible<T>(T[] things, float viewang) where T : Thing {
		float minDist = 999999f;
		float dirR = dir + gundir + headdir;

		Thing watchThing = null;

		foreach (T thing in things) {

			if (thing.active && thing != this) {

				float dx = thing.pos.x - pos.x;
				float dy = thing.pos.z - pos.z;

				// Atan2(dx, dy) uses the same convention as dir, where 0 means +z.
				float ang = Mathf.Atan2(dx, dy);

				// The angle gap is folded into 0 to pi; for example, dirR 0.1 and ang 6.2 give
				// 6.1, which folds to about 0.18.
				float dif = Mathf.Abs(ang - dirR);
				dif %= 2f*(float)(System.Math.PI);
				if (dif > Math.PI)
					dif = 2f * (float)(System.Math.PI) - dif;

				if (dif < viewang) {
					float dist = dx * dx + dy * dy;
					if (dist < minDist) {
						// Sight is checked along the bearing to the target rather than the facing
						// direction, and only for candidates nearer than the best so far.
						float sight = sim.arena.sight(pos, ang);
						if (dist < sight * sight) {
							minDist = dist;
							watchThing = thing;
						}
					}
				}
			}
		}

		return watchThing;
	}

	private float myDistanceTo(Thing thing) {
		float dx = thing.pos.x - pos.x;
		float dy = thing.pos.z - pos.z;

		return (float) Math.Sqrt (dx * dx + dy * dy);
	}

	/// <summary>
	/// viewang is the full cone width, halved and clamped to 0 through MAX_VIEW; for example, 2
	/// becomes 1 and is then cut to about 0.785. Filter 1 looks for bots and negates the distance
	/// for teammates, 2 looks for bullets, and 3 to 6 share one powerup search that does not check
	/// the powerup's kind. No match, or any other filter, returns 0.
	/// </summary>
	public float x_watch(float viewang, int filter) {

		viewang /= 2f;
		if (viewang < 0)
			viewang = 0;
		else if (viewang > Bot.MAX_VIEW) {
			viewang = Bot.MAX_VIEW;
		}

		switch (filter) {
		case 1:
			Bot bot = (Bot)getClosestVisible(sim.bots, viewang);
			if (bot != null) {
				float dist = myDistanceTo(bot);
				if (bot.team == team)
					dist = -dist;
				return dist;
			}
			break;

		case 3:
		case 4:
		case 5:
		case 6:
			Powerup powerup = (Powerup)getClosestVisible(sim.powerups, viewang);
			if (powerup != null) {
				return myDistanceTo(powerup);
			}
			break;

		case 2:
			Bullet bull = (Bullet)getClosestVisible(sim.bullets, viewang);
			if (bull != null) {
				return myDistanceTo(bull);
			}
			break;
		}

		return 0f;
	}

	private float[] radioSlots = new float[RADIO_SLOTS];

	/// <summary>
	/// Stores val in this bot's slot and returns the slot's previous value; an out-of-range slot
	/// writes nothing and returns 0.
	/// </summary>
	public float x_radio(int slot, float val) {
		if ((slot < 0) || (slot >= RADIO_SLOTS))
			return 0f;
		float ret = radioSlots[slot];
		radioSlots[slot] = val;
		return ret;
	}

	public float x_listen(int channel, int slot) {
		if ((channel >= Sim.MATES) || (slot >= RADIO_SLOTS) || (channel < 0) || (slot < 0))
			return 0f;
		// Assumes a team's bots occupy indices team*MATES through team*MATES+MATES-1 of sim.bots,
		// with the channel picking one of them.
		return sim.bots[team * Sim.MATES + channel].radioSlots[slot];
	}

	/// <summary>
	/// Reading also clears the value, so each contact is reported only once.
	/// </summary>
	public int x_getTouch() {
		Thing.Kind ret = touched;
		touched = Thing.Kind.NOTHING;
		return (int)ret;
	}

	public float x_random() {
		 return sim.mtRandom.NextFloat();   
	}

	public int x_getId() {
		return id;
	}

	public float x_getGasRadius() {
		return sim.arena.gazRadius;
	}

	public int x_getMates() {
		return sim.mates[team];
	}
		
	public float x_getX() {
		return pos.x;
	}

	public float x_getY() {
		// The script's Y axis is the world z axis, the horizontal plane.
		return pos.z;
	}

	public float x_getSpeed() {
		return vel;
	}

	/// <summary>
	/// These only set a request and return the speed before the change, which happens later in
	/// simulate.
	/// </summary>
	public float x_stop() {
		cmd_vel = SPEED_STOP;
		return vel;
	}

	public float x_walk() {
		cmd_vel = SPEED_WALK;
		return vel;
	}

	public float x_run() {
		cmd_vel = SPEED_RUN;
		return vel;
	}

	public float x_sprint() {
		cmd_vel = SPEED_SPRINT;
		return vel;
	}

	public float x_getDir() {
		return dir;
	}

	/// <summary>
	/// d is an absolute heading in radians; the current dir is returned because turning is gradual.
	/// </summary>
	public float x_dir(float d) {
		cmd_dir = d;
		return dir;
	}

	/// <summary>
	/// Arms a shot only when the gun has ammunition, the cooldown is over and the bot is below
	/// sprint speed; it returns true while a shot is pending, including one armed earlier in the
	/// same step.
	/// </summary>
	public bool x_shoot() {
		if (gunload > 0)
		if (shoot_time <= 0)
		if (vel < SPEED_SPRINT)
			cmd_shoot = true;
		return cmd_shoot;
	}

	public float x_getEnergy() {
		return energy;
	}

	public float x_getHealth() {
		return health;
	}

	public float x_getArmor() {
		return armor;
	}

	public float x_getGunDir() {
		return gundir;
	}

	public float x_gunDir(float d) {
		cmd_gundir = d;
		return gundir;
	}

	public float x_getHeadDir() {
		return headdir;
	}

	public float x_headDir(float d) {
		cmd_headdir = d;
		return headdir;
	}

	public float x_getGunLoad() {
		return gunload;
	}

	public float x_getTime() {
		return sim.cur_time;
	}

	public bool x_print(string text) {
		
		// Only the bot whose script name matches the file name field can print, so one script's
		// output is shown.
		if (sim.fileName.GetComponent<InputField>().text.CompareTo(scriptName) == 0 ) {
			sim.debugLine.GetComponent<TextMeshProUGUI>().text = text;

			return true;
		}
		return false;
	}

	public bool x_write(string text) {

		if (sim.fileName.GetComponent<InputField>().text.CompareTo(scriptName) == 0 ) {

			// The file is opened on first use and kept on sim, appending when it already exists.
			if (sim.debugFileStream == null) {
				string fn = scriptName + ".debug.txt";
				sim.debugFileStream = new FileStream(fn, File.Exists(fn)? FileMode.Append : FileMode.Create);
			}

			sim.debugFileStream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);

			return true;
		}

		return false;
	}

	// runs the script for dt seconds
	public bool execute(float dt) {
	
		if (running) {

			try {
				DynValue ret = coroutine.Coroutine.Resume();
				if (ret.Type != DataType.YieldRequest)
					running = false;
			} catch (InterpreterException ex) {
				sim.editStatus.GetComponent<Text>().text = team + "|" + id + "|" + ex.DecoratedMessage;
				running = false;
			}
		}		

		return running;

	}

	/// <summary>
	/// Restores the pre-move position so a collision does not leave the bot inside the wall, then
	/// stops it.
	/// </summary>
	public void backStop() {
		pos.x = oldPos.x;
		pos.y = oldPos.y;
		pos.z = oldPos.z;
		stop();
	}

	/// <summary>
	/// While turning, the rotation animation is kept instead of idle; both the request and the
	/// speed are zeroed, so the bot stays put until the script asks to move again.
	/// </summary>
	public void stop() {
		if (isRotLeft)
			setTrigger("rot_left"); // gambiarra
		else if (isRotRight)
			setTrigger("rot_right"); // gambiarra
		else
			setTrigger("stop");
		cmd_vel = SPEED_STOP;
		vel = SPEED_STOP;
	}

	/// <summary>
	/// Armor absorbs damage first. Example with DAMAGE 50: armor 30 and health 100 end at armor 0
	/// and health 80; with no armor, two hits take 100 health to 0.
	/// </summary>
	public void hit(Bullet bull) {
		float dam = Bullet.DAMAGE;

		if (armor > 0) {
			if (dam <= armor) {
				armor -= dam;
				return;
			} else {
				dam -= armor;
				armor = 0;
			}
		}

		if (dam >= health) {
			health = 0;
			// The kill is credited to the bot that fired the bullet.
			die(bull.bot);
		} else {
			health -= dam;
		}
	}

	/// <summary>
	/// Lowers the team's live count and label, credits the killer's team when it is another team,
	/// deactivates the bot, and plays die1, die2 or die3, since the integer Range excludes 4.
	/// </summary>
	public void die(Bot killer) {
		sim.mates[team]--;
		switch (team) {
		case 0:
			sim.red_mates.GetComponent<TextMeshProUGUI>().text = "<color=red> MATES:</color> " + Sim.num(sim.mates[team]);
			break;
		case 1:
			sim.gold_mates.GetComponent<TextMeshProUGUI>().text = "<color=yellow> MATES:</color> " + Sim.num(sim.mates[team]);
			break;
		case 2:
			sim.orange_mates.GetComponent<TextMeshProUGUI>().text = "<color=orange> MATES:</color> " + Sim.num(sim.mates[team]);
			break;
		case 3:
			sim.blue_mates.GetComponent<TextMeshProUGUI>().text = "<color=blue> MATES:</color> " + Sim.num(sim.mates[team]);
			break;
		}

		if ((killer != null) && (killer.team != team)) { // team kills are not counted
			int kteam = killer.team;
			sim.kills[kteam]++;
			switch (kteam) {
			case 0:
				sim.red_kills.GetComponent<TextMeshProUGUI>().text = "<color=red> KILLS:</color> " + Sim.num(sim.kills[kteam]);
				break;
			case 1:
				sim.gold_kills.GetComponent<TextMeshProUGUI>().text = "<color=yellow> KILLS:</color> " + Sim.num(sim.kills[kteam]);
				break;
			case 2:
				sim.orange_kills.GetComponent<TextMeshProUGUI>().text = "<color=orange> KILLS:</color> " + Sim.num(sim.kills[kteam]);
				break;
			case 3:
				sim.blue_kills.GetComponent<TextMeshProUGUI>().text = "<color=blue> KILLS:</color> " + Sim.num(sim.kills[kteam]);
				break;
			}
		}

		active = false;
		setTrigger("die" + UnityEngine.Random.Range(1, 4));

		// Counts teams that still have members; with one or none left, result becomes the last
		// team found alive, or -1 if none.
		int alive = Sim.TEAMS;
		int teamAlive = -1;
		for (int t=0; t<Sim.TEAMS; t++) {
			if (sim.mates[t] == 0) {
				alive--;
			} else {
				teamAlive = t;
			}
		}

		if (alive <= 1) {
			sim.result = teamAlive;
		}
	}

	// Update system - FSM
	// CONST: SPEED_STOP, SPEED_WALK, SPEED_RUN, SPEED_SPRINT
	// STATES: stop==WALK, WALK, RUN, SPRINT
	public void simulate(float dt) {

		// Code to shoot
		if (shoot_time > 0)
			shoot_time -= dt;
		// A shot armed by x_shoot fires here, on the next simulate, and restarts the cooldown.
		if (cmd_shoot) {
			shoot_time = Bot.SHOOT_TIME;
			sim.shootBullet(this);
			cmd_shoot = false;
		}

		// Check gun direction
		// Check gun turn velocity to its desired direction
		if (cmd_gundir != gundir) {
			// The request itself is clamped, so getGunDir never reports beyond plus or minus pi/4.
			if (cmd_gundir > GUN_MAXDIR)
				cmd_gundir = GUN_MAXDIR;
			else if (cmd_gundir < -GUN_MAXDIR)
				cmd_gundir = -GUN_MAXDIR;
			// adjust gun direction
			if (cmd_gundir != gundir) {
				float tec = cmd_gundir - gundir;
				// Turn per step is rate-limited; with dt 0.1 the gun moves at most about 0.157
				// rad.
				float ths = Bot.GUN_SPEED * dt;
				if (Mathf.Abs(tec) > ths) { // Give up and keep turning		
					tec = Mathf.Sign(tec) * ths;
					gundir += tec;
				} else { // Good enough
					gundir = cmd_gundir;
				}
			}
		}

		// Check head direction
		if (cmd_headdir != headdir) {
			if (cmd_headdir > HEAD_MAXDIR)
				cmd_headdir = HEAD_MAXDIR;
			else if (cmd_headdir < -HEAD_MAXDIR)
				cmd_headdir = -HEAD_MAXDIR;
			// adjust head direction
			if (cmd_headdir != headdir) {
				float tech = cmd_headdir - headdir;
				float thsh = Bot.HEAD_SPEED * dt;
				if (Mathf.Abs(tech) > thsh) { // Give up and keep turning		
					tech = Mathf.Sign(tech) * thsh;
					headdir += tech;
				} else { // Good enough
					headdir = cmd_headdir;
				}
			}
		}

		// Trigger velocity
		if (vel_time > 0) {
			vel_time -= dt;
		}
		// Speed moves one gear per MOVE_TIME: stop to walk, run or sprint, down or up by one. Up
		// shifts need MIN_ENERGY; when energy is short no shift happens, but the timer still
		// restarts. From stop the only step is to walk, since any differing request must be
		// higher.
		if ((cmd_vel != vel) && (vel_time <= 0)) {
			vel_time = Bot.MOVE_TIME;
			if (vel <= Bot.SPEED_STOP) {
				setTrigger("walk");
				vel = Bot.SPEED_WALK; // WALK
			} else if (vel <= Bot.SPEED_WALK) {
				if (cmd_vel < vel) {
					setTrigger("stop");
					vel = Bot.SPEED_STOP; // STOP
				} else if (energy >= Bot.MIN_ENERGY) {
					setTrigger("run");
					vel = Bot.SPEED_RUN; // RUN
				}
			} else if (vel <= Bot.SPEED_RUN) {
				if (cmd_vel < vel) {
					setTrigger("walk");
					vel = Bot.SPEED_WALK; // WALK
				} else if (energy >= Bot.MIN_ENERGY) {
					setTrigger("sprint");
					vel = Bot.SPEED_SPRINT; // SPRINT
				}
			} else {
				// From sprint the only step is down to run, whatever the energy.
				if (cmd_vel < vel) {
					setTrigger("run");
					vel = Bot.SPEED_RUN;
				}
			}
		}

		// Move forward (velocity defines the state) PHYS!!
		if (vel > 0) {
			float sp = vel * dt;

			oldPos.x = pos.x;
			oldPos.y = pos.y;
			oldPos.z = pos.z;

			pos.x = pos.x + sp * Mathf.Sin(dir);
			pos.z = pos.z + sp * Mathf.Cos(dir);

			// A hit with the arena marks touched and undoes this step's move.
			if (sim.arena.collision(pos, Bot.SIZE * 2f)) {
				touched = Thing.Kind.ARENA;
				backStop();
			}

			// Spend battery
			if (vel >= SPEED_SPRINT) {
				energy = energy - Bot.SPEED_SPRINT * dt;
				if (energy < 0) {
					energy = 0;
					stop();
				}
			} else if (vel >= SPEED_RUN) {
				energy = energy - Bot.SPEED_RUN * dt;
				if (energy < 0) {
					energy = 0;
					stop();
				}
			}

			// Update position in screen
			obj.transform.position = pos;

		} else { // Recharge
			// Energy recovers at 1 per second, and only while standing still.
			energy += 1f * dt;
			if (energy > maxenergy)
				energy = maxenergy;
		}

		// Turn to direction cmd_dir (velocity defines if this is allowed/perceived)
		if (cmd_dir != dir) {

			// Shifts dir by whole turns into the range of cmd_dir plus or minus pi so the turn
			// takes the short way. Example: dir 3.0 and cmd -3.0 give dir about -3.28 and a turn
			// of about +0.28.
			if (dir > cmd_dir + Mathf.PI) {
				while (dir > cmd_dir + Mathf.PI)
					dir -= 2 * ((float)Math.PI);
			} else if (dir < cmd_dir - Mathf.PI) {
				while (dir < cmd_dir - Mathf.PI)
					dir += 2 * ((float)Math.PI);
			}

			float tec = cmd_dir - dir;

			// Rotates only one way
			if (isRotRight && (tec < 0)) {
				isRotRight = false;
				isRotLeft = true;
				if (vel <= SPEED_STOP)
					setTrigger("rot_left");
			} else if (isRotLeft && (tec > 0)) {
				isRotRight = true;
				isRotLeft = false;
				if (vel <= SPEED_STOP)
					setTrigger("rot_right");
			} else if (!isRotLeft && !isRotRight) {
				isRotLeft = tec < 0;
				isRotRight = !isRotLeft;

				if (vel <= SPEED_STOP)
					setTrigger(tec > 0 ? "rot_right" : "rot_left");
			}

			float ths = Bot.ANGSPEED * dt;

			if (Mathf.Abs(tec) > ths) { // Give up and keep turning		
				tec = Mathf.Sign(tec) * ths;
				dir += tec;
			} else { // Good enough
				dir = cmd_dir;
				// Reaching the heading while standing returns the animation to idle and clears the
				// turn flags.
				if (vel <= SPEED_STOP) {
					setTrigger("stop");
					isRotLeft = isRotRight = false;
				}
			}

			// Turn body in screen
			obj.transform.eulerAngles = new Vector3(0f, (float)(dir * 180f / Math.PI), 0f);
		}

		// Gun direction was adjusted at the beginning
	}

	/// <summary>
	/// Skips a trigger already pending and clears every movement trigger before setting the new
	/// one, so at most one of them is pending; die triggers are not cleared here.
	/// </summary>
	public void setTrigger(String trigger) {

		Animator an = obj.GetComponent<Animator>();

		if (an.GetBool(trigger))
			return;

		// Forget last trigger
		an.ResetTrigger("rot_left");
		an.ResetTrigger("rot_right");
		an.ResetTrigger("stop");
		an.ResetTrigger("walk");
		an.ResetTrigger("run");
		an.ResetTrigger("sprint");

		// Run new status trigger
		an.SetTrigger(trigger);
	}

}
