using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;

// The game works in its working folder and the engine's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the game in the player's scene and frame loop, in a temporary working folder of its own;
/// the game must not throw.
/// </summary>
public abstract class Scene : IDisposable {
	public static float DT = 0.02f;
	public static string IDLE = "function main() while true do end end";

	protected StringWriter console = new StringWriter();
	protected Player player;
	protected Sim sim;
	private string home = Directory.GetCurrentDirectory();
	private string folder = Directory.CreateTempSubdirectory().FullName;

	protected Scene() {
		Directory.SetCurrentDirectory(folder);
	}

	/// <summary>
	/// Saves each pair of name and source as _MyBots/NAME.lua, then starts the player.
	/// </summary>
	protected void start(params string[] bots) {
		for (int i=0; i<bots.Length; i+=2) {
			Directory.CreateDirectory("_MyBots");
			File.WriteAllText("_MyBots/" + bots[i] + ".lua", bots[i+1]);
		}
		player = new Player(console);
		sim = player.sim;
	}

	/// <summary>
	/// Picks the named bots for the four teams, types the seed and presses PLAY.
	/// </summary>
	protected void play(string seed, params string[] teams) {
		for (int t=0; t<4; t++)
			run("pick team" + (t+1) + "Dropdown " + options("team" + (t+1) + "Dropdown").IndexOf(teams[t]));
		run("type seedField " + seed, "click playButton");
	}

	/// <summary>
	/// A match of idle bots, which never move by themselves.
	/// </summary>
	protected void idleMatch() {
		start("idle", IDLE);
		play("1", "idle", "idle", "idle", "idle");
	}

	protected void run(params string[] commands) {
		foreach (string command in commands)
			player.Command(command);
	}

	protected string text(string name) {
		GameObject go = player.objects[name];
		if (go.GetComponent<Text>() != null)
			return go.GetComponent<Text>().text;
		if (go.GetComponent<InputField>() != null)
			return go.GetComponent<InputField>().text;
		return go.GetComponent<TextMeshProUGUI>().text;
	}

	protected string label(string button) {
		return player.objects[button].transform.Find("Text").GetComponent<Text>().text;
	}

	protected List<string> options(string dropdown) {
		return player.objects[dropdown].GetComponent<Dropdown>().options.ConvertAll(o => o.text);
	}

	protected bool shown(string name) {
		return player.objects[name].activeInHierarchy;
	}

	protected static void steps(Bot bot, float seconds) {
		for (int i=(int)Math.Round(seconds/DT); i>0; i--)
			bot.simulate(DT);
	}

	protected static void near(Vector3 expected, Vector3 actual) {
		Assert.Equal(expected.x, actual.x, 2);
		Assert.Equal(expected.y, actual.y, 2);
		Assert.Equal(expected.z, actual.z, 2);
	}

	public virtual void Dispose() {
		if (sim != null && sim.debugFileStream != null)
			sim.debugFileStream.Close();
		Directory.SetCurrentDirectory(home);
		Directory.Delete(folder, true);
		Assert.DoesNotContain("Exception", console.ToString());
	}
}
