/*
 * Drives the whole game as a player would, through the helpers of Scene: start writes bot scripts
 * into _MyBots of the temporary folder and builds a fresh Player, play picks the four team
 * dropdowns, types a seed and clicks PLAY, and run feeds command strings such as click, type,
 * pick, key, mouse and wait to Player.Command. Results are read back from named UI objects and
 * from sim, the Player's match, so each test calls start before anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// What a player does in the game, driven as the player drives it.
/// </summary>
public class PlayerTests : Scene {

	[Fact]
	public void StartOffersTheDefaultBotWhenNoneIsSaved() {
		start();
		// With no _MyBots folder the built-in bot is offered only as "$default" in the team lists;
		// the open and upload lists stay empty.
		Assert.Equal(new string[] {"$default"}, options("team1Dropdown"));
		Assert.Empty(options("openDropdown"));
		Assert.Empty(options("uploadDropdown"));
		Assert.StartsWith("-- The default bot", text("textArea"));
		Assert.Equal("default", text("fileName"));
		Assert.True(shown("hudMenu"));
		Assert.False(shown("editWindow") || shown("uploadWindow") || shown("hudGame"));
	}

	[Fact]
	public void StartListsEachSavedBotOnce() {
		Directory.CreateDirectory("_MyBots");
		// A file without the .lua ending sits in the folder to check that only bot scripts are
		// listed.
		File.WriteAllText("_MyBots/notes.txt", "");
		// A saved bot named default takes the place of the built-in one: the lists hold it once,
		// without "$default", and the editor opens on its text.
		start("alpha", IDLE, "default", "-- mine");
		foreach (string list in new string[] {"team4Dropdown", "openDropdown", "uploadDropdown"}) {
			List<string> bots = options(list);
			bots.Sort();
			Assert.Equal(new string[] {"alpha", "default"}, bots);
		}
		Assert.Equal("-- mine", text("textArea"));
	}

	[Fact]
	public void EditSavesAndLoadsABot() {
		start();
		run("click saveButton");
		// Save with the edit window closed is only reported on the console; Dispose still expects
		// no exception there.
		Assert.Contains("saveButton is not on screen", console.ToString());
		run("click editButton", "type textArea function main() end", "type fileName bob");
		// Unsaved edits turn the save label red and bold until the next save or load.
		Assert.Equal("<color=red><b>SAVE</b></color>", label("saveButton"));
		run("click saveButton");
		Assert.Equal("function main() end", File.ReadAllText("_MyBots/bob.lua"));
		Assert.Equal("Save", label("saveButton"));
		Assert.StartsWith("Bot <b>bob</b> saved at ", text("editStatus"));
		// The new bot joins the team lists after "$default", and the upload list, by its file name
		// without .lua.
		Assert.Equal(new string[] {"$default", "bob"}, options("team3Dropdown"));
		Assert.Equal(new string[] {"bob"}, options("uploadDropdown"));
		run("click saveButton");
		// Saving again under the same name reports an overwrite, worded as the game words it.
		Assert.StartsWith("Bot <b>bob</b> overwritted at ", text("editStatus"));
		Assert.Equal(new string[] {"bob"}, options("openDropdown"));
		// The typed text and name are unsaved edits, which loading bob from the first open entry
		// replaces.
		run("type textArea x", "type fileName y", "pick openDropdown 0", "click loadButton");
		Assert.Equal("function main() end", text("textArea"));
		Assert.Equal("bob", text("fileName"));
		Assert.Equal("Save", label("saveButton"));
		Assert.StartsWith("Bot <b>bob</b> loaded at ", text("editStatus"));
		// editButton toggles the window, so a second click hides it.
		run("click editButton");
		Assert.False(shown("editWindow"));
	}

	[Fact]
	public void AMatchIsPlayedToItsWinnerAndAgain() {
		start();
		// A seed that is not a number is replaced by one the game picks, which must parse as uint.
		play("no seed", "$default", "$default", "$default", "$default");
		Assert.NotEqual("no seed", text("seedField"));
		uint.Parse(text("seedField"));
		Assert.True(shown("hudGame") && shown("GAZ"));
		Assert.False(shown("hudMenu"));
		Assert.Equal("<color=red>$default</color>", text("red_name"));
		Assert.Equal("<color=blue> MATES:</color>    8", text("blue_mates"));
		Bot first = sim.bots[0];
		Vector3 from = first.pos;
		run("wait 1");
		Assert.NotEqual(from, first.pos);
		Assert.Equal("0:00", text("elapsedTime"));
		Assert.Equal("<color=red>HEALTH:</color>  800", text("red_health"));
		// Each press doubles the time multiplier, so after three the 60 waited seconds cover eight
		// times as much game time, enough to reach a result.
		run("key *time doubled", "key *time doubled", "key *time doubled", "wait 60");
		Assert.True(shown("finalResult"));
		// A result of -1 is shown as Nobody.
		Assert.Equal(sim.result == -1 ? "Nobody" : "$default", text("theWinner"));
		run("key *key exit");
		Assert.True(shown("hudMenu"));
		Assert.False(shown("finalResult"));
		Assert.Equal("<b>PLAY</b>", label("playButton"));
		play("5", "$default", "$default", "$default", "$default");
		// A new match reuses the same Bot objects, resetting result to -2, every team to 8 mates
		// and each bot to active.
		Assert.Same(first, sim.bots[0]);
		Assert.Equal(-2, sim.result);
		Assert.Equal(new int[] {8, 8, 8, 8}, sim.mates);
		Assert.True(first.active);
		run("wait 1");
		Assert.False(shown("finalResult"));
	}

	[Fact]
	public void BotScriptsCallTheGameAndTheEditedBotPrintsAndWrites() {
		// Each probe bot radios 10 plus its id in slot 2, writes its id and what mate 0 put in
		// slot 2, prints its stats and idles; broken does not parse.
		start("probe", "function main()\n radio(2, 10 + getId())\n write(getId() .. ':' .. listen(0, 2) .. '\\n')\n"
			+ " print(getMates() .. ' ' .. getEnergy() .. ' ' .. getHealth() .. ' ' .. getArmor() .. ' ' .. getGunLoad())\n while true do end\nend",
			"idle", IDLE, "broken", "function main(");
		// Only the bot named in fileName shows its print and write output.
		run("type fileName probe");
		play("3", "probe", "idle", "idle", "broken");
		run("wait 0.1");
		// Mates, energy, health, armour and gun load at the start of a match.
		Assert.Equal("8 100 100 0 50", text("debugLine"));
		// The parse error is reported with the zero-based team index 3 first, and that team is
		// left with no bots.
		Assert.StartsWith("3|7|", text("editStatus"));
		Assert.Contains("unexpected symbol", text("editStatus"));
		Assert.Equal(0, sim.mates[3]);
		run("key *key exit", "click playButton");
		// Mate 0 radioed 10 plus its id 0, so all eight probe bots, ids 0 to 7, write 10 once
		// each.
		Assert.Equal("0:10\n1:10\n2:10\n3:10\n4:10\n5:10\n6:10\n7:10\n", File.ReadAllText("probe.debug.txt"));
	}

	[Fact]
	public void TimeAndPauseKeysAndExit() {
		idleMatch();
		run("key *time doubled");
		Assert.Equal("x 2", text("timeMultiplier"));
		// The bots' animators follow the time multiplier.
		Assert.Equal(2f, sim.bots[5].obj.GetComponent<Animator>().speed);
		run("key *time halved", "key *time halved");
		Assert.Equal("/ 2", text("timeMultiplier"));
		run("key *time normal", "key *key pause");
		Assert.Equal("paused", text("timeMultiplier"));
		float time = sim.cur_time;
		run("wait 1");
		Assert.Equal(time, sim.cur_time);
		run("key *key pause", "wait 1");
		Assert.Equal("x 1", text("timeMultiplier"));
		// The 0.9 margin leaves room for frame steps.
		Assert.True(sim.cur_time > time + 0.9f);
		// Exit during a match shows the menu and holds the simulation clock; exit again in the
		// menu resumes the match.
		run("key *key exit");
		Assert.True(shown("hudMenu"));
		Assert.False(shown("hudGame"));
		time = sim.cur_time;
		run("wait 1");
		Assert.Equal(time, sim.cur_time);
		run("key *key exit");
		Assert.True(shown("hudGame"));
		// Once the match is left and PLAY clicked, the button reads PLAY again and only the next
		// exit asks the application to quit.
		run("key *key exit", "click playButton");
		Assert.Equal("<b>PLAY</b>", label("playButton"));
		Assert.False(Application.quitRequested);
		run("key *key exit");
		Assert.True(Application.quitRequested);
	}

	[Fact]
	public void TheCameraOrbitsThenMovesWithinItsBounds() {
		start("idle", IDLE);
		Transform cam = player.objects["CAMERA"].transform;
		run("wait 1");
		// Before any match the camera orbits the centre while looking at it; after one second it
		// stands at x 80, z 4.08.
		Assert.Equal(80f, cam.position.x);
		Assert.Equal(4.08f, cam.position.z, 2);
		Vector3 centre = -cam.position;
		centre.Normalize();
		near(centre, cam.forward);
		play("1", "idle", "idle", "idle", "idle");
		// During a match, keys move it within bounds: y from 0.5 to 15, and x and z up to 98
		// either way.
		run("key *move forward 1");
		Assert.InRange(cam.position.x, 63f, 66f);
		Assert.Equal(15f, cam.position.y);
		run("key *move down 10");
		Assert.Equal(0.5f, cam.position.y);
		run("key *move up 10");
		Assert.Equal(15f, cam.position.y);
		run("key *move backwards 10");
		Assert.Equal(98f, cam.position.x);
		run("key *move left 10");
		Assert.Equal(-98f, cam.position.z);
		run("key *move right 10");
		Assert.Equal(98f, cam.position.z);
		Vector3 angles = cam.eulerAngles;
		run("mouse 10 0");
		// Ten mouse units turn the yaw by 89.75 degrees, 8.975 per unit, and one unit down raises
		// the pitch angle by the same 8.975.
		Assert.Equal((angles.y + 89.75f) % 360f, cam.eulerAngles.y, 1);
		run("mouse 0 -1");
		Assert.Equal(angles.x + 8.975f, cam.eulerAngles.x, 1);
	}

	[Fact]
	public void SpritesFaceTheCameraAndHandsReachTheirTargets() {
		start();
		play("2", "$default", "$default", "$default", "$default");
		run("mouse 3 2", "wait 1");
		Transform cam = player.objects["CAMERA"].transform;
		// Powerups are drawn as sprites facing the camera, and each bot's left hand is driven by
		// IK to its handTarget.
		foreach (Powerup p in sim.powerups) {
			near(cam.forward, p.obj.transform.forward);
			near(cam.up, p.obj.transform.up);
		}
		foreach (Bot bot in sim.bots)
			near(bot.obj.transform.Find("handTarget").position, bot.obj.GetComponent<Animator>().GetIKPosition(AvatarIKGoal.LeftHand));
	}
}
