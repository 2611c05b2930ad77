/*
 * Checks game rules on a match of idle bots started in the constructor, mostly by calling Bot,
 * Bullet and Powerup members directly and stepping them at DT with steps, so the frame loop runs
 * only where a test calls run. Bots 0 to 7 form team 0 and bot 8 is on team 1, as the mate and
 * kill counts show; place clears the arena of all but the bots under test.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's rules, checked on the objects of a running match of idle bots.
/// </summary>
public class RuleTests : Scene {
	static float PI = (float)Math.PI;

	public RuleTests() {
		idleMatch();
	}

	/// <summary>
	/// Leaves only the given bots in the arena, each at x, z facing +x.
	/// </summary>
	void place(params object[] botsAt) {
		// Every bot and powerup is switched off first, so only the listed bots take part.
		foreach (Bot b in sim.bots)
			b.active = false;
		foreach (Powerup p in sim.powerups)
			p.active = false;
		for (int i=0; i<botsAt.Length; i+=3) {
			Bot b = (Bot)botsAt[i];
			b.active = true;
			b.pos.Set((float)botsAt[i+1], 0f, (float)botsAt[i+2]);
			// With cmd_dir equal to dir, the bot has no turn pending.
			b.dir = b.cmd_dir = PI/2;
		}
	}

	static float aim(Bot bot) {
		bot._aim_time = -1f;
		return bot.x_aim();
	}

	[Fact]
	public void SpeedChangesOneStepPerMoveTimeAndRunningSpendsEnergy() {
		Bot bot = sim.bots[0];
		place(bot, -40f, 15f);
		bot.x_sprint();
		// Speed changes one step per move time, so asking to sprint from a stop gives walking
		// after the first step and running only after about two seconds.
		bot.simulate(DT);
		Assert.Equal(Bot.SPEED_WALK, bot.vel);
		steps(bot, 1.9f);
		Assert.Equal(Bot.SPEED_WALK, bot.vel);
		steps(bot, 0.2f);
		Assert.Equal(Bot.SPEED_RUN, bot.vel);
		// Running spends energy at its speed per second: 0.1 s at SPEED_RUN costs SPEED_RUN times
		// 0.1.
		Assert.Equal(100f - Bot.SPEED_RUN*0.1f, bot.energy, 2);
		steps(bot, 2f);
		Assert.Equal(Bot.SPEED_SPRINT, bot.vel);
		float energy = bot.energy;
		steps(bot, 1f);
		Assert.Equal(energy - Bot.SPEED_SPRINT, bot.energy, 2);
		Assert.False(bot.x_shoot());
		bot.x_stop();
		steps(bot, 5.1f);
		Assert.Equal(Bot.SPEED_STOP, bot.vel);
		energy = bot.energy;
		steps(bot, 1f);
		// A stopped bot regains one energy per second.
		Assert.Equal(energy + 1f, bot.energy, 2);
		// Below MIN_ENERGY a walking bot can't start running.
		bot.energy = Bot.MIN_ENERGY - 1f;
		bot.x_run();
		steps(bot, 4.1f);
		Assert.Equal(Bot.SPEED_WALK, bot.vel);
	}

	[Fact]
	public void ARunningBotStopsAtAWall() {
		Bot bot = sim.bots[0];
		place(bot, 90f, 15f);
		bot.x_walk();
		steps(bot, 5f);
		Assert.Equal(Bot.SPEED_STOP, bot.vel);
		// The bot stops short of the wall limit, and getTouch reports the arena once, then
		// nothing.
		Assert.InRange(bot.pos.x, 97f, 98.2f);
		Assert.Equal((int)Thing.Kind.ARENA, bot.x_getTouch());
		Assert.Equal((int)Thing.Kind.NOTHING, bot.x_getTouch());
	}

	[Fact]
	public void HitsTakeArmourFirstAndKillsCountForOtherTeams() {
		Bot bot = sim.bots[0], mate = sim.bots[1];
		Bullet bullet = sim.bullets[0];
		bullet.bot = sim.bots[8];
		bot.armor = 30f;
		// Each hit does 50: with 30 armour, 30 goes to armour and 20 to health, 100 to 80; with
		// 60, armour drops to 10; then 10 to armour and 40 to health, 80 to 40; the fourth hit
		// kills.
		bot.hit(bullet);
		Assert.Equal(0f, bot.armor);
		Assert.Equal(80f, bot.health);
		bot.armor = 60f;
		bot.hit(bullet);
		Assert.Equal(10f, bot.armor);
		bot.hit(bullet);
		Assert.Equal(0f, bot.armor);
		Assert.Equal(40f, bot.health);
		bot.hit(bullet);
		Assert.False(bot.active);
		// The death costs team 0 a mate and gives team 1 a kill, shown on the gold kills line.
		Assert.Equal(7, sim.mates[0]);
		Assert.Equal("<color=yellow> KILLS:</color>    1", text("gold_kills"));
		bullet.bot = sim.bots[2];
		// Two hits from a teammate kill too but add no kill.
		mate.hit(bullet);
		mate.hit(bullet);
		Assert.Equal(6, sim.mates[0]);
		Assert.Equal(new int[] {0, 1, 0, 0}, sim.kills);
	}

	[Fact]
	public void BodyGunAndHeadTurnAtTheirSpeedWithinTheirLimits() {
		Bot bot = sim.bots[0];
		bot.dir = 0f;
		bot.x_dir(3*PI/2);
		steps(bot, 0.5f);
		// The body turns the short way at 90 degrees per second: from 0 to 3PI/2 is minus 90, so
		// half a second gives 315 degrees.
		Assert.Equal(315f, bot.obj.transform.eulerAngles.y, 1);
		steps(bot, 0.6f);
		Assert.Equal(3*PI/2, bot.x_getDir());
		bot.x_gunDir(2f);
		bot.x_headDir(-2f);
		steps(bot, 0.2f);
		// Gun and head turn PI/2 per second, PI/10 in 0.2 s, and stop at their limits; the gun's
		// command is clamped to GUN_MAXDIR as well.
		Assert.Equal(PI/10, bot.x_getGunDir(), 3);
		Assert.Equal(-PI/10, bot.x_getHeadDir(), 3);
		steps(bot, 0.4f);
		Assert.Equal(Bot.GUN_MAXDIR, bot.gundir);
		Assert.Equal(-Bot.HEAD_MAXDIR, bot.headdir);
		Assert.Equal(Bot.GUN_MAXDIR, bot.cmd_gundir);
	}

	[Fact]
	public void RadioSlotsAreReadByTeammatesWithinBounds() {
		Bot first = sim.bots[8], second = sim.bots[9];
		// x_radio returns the slot's previous value and leaves slots outside 0 to 15 alone;
		// x_listen takes a mate's place in the team and a slot, giving 0 out of range, for an
		// empty slot and across teams.
		Assert.Equal(0f, first.x_radio(-1, 5f));
		Assert.Equal(0f, first.x_radio(16, 5f));
		Assert.Equal(0f, first.x_radio(15, 5f));
		Assert.Equal(5f, first.x_radio(15, 6f));
		Assert.Equal(6f, second.x_listen(0, 15));
		Assert.Equal(0f, second.x_listen(1, 15));
		Assert.Equal(0f, second.x_listen(8, 15));
		Assert.Equal(0f, second.x_listen(-1, 15));
		Assert.Equal(0f, second.x_listen(0, 16));
		Assert.Equal(0f, sim.bots[0].x_listen(0, 15));
	}

	[Fact]
	public void WatchFindsTheNearestThingOfAKindWithinTheCone() {
		Bot me = sim.bots[0], mate = sim.bots[1], enemy = sim.bots[8];
		place(me, -40f, 15f, mate, -30f, 15f, enemy, -20f, 25f);
		// Kind 1 finds bots: the mate 10 ahead comes back as -10, negative for a teammate; with it
		// gone, the enemy 20 ahead and 10 aside gives the square root of 500.
		Assert.Equal(-10f, me.x_watch(PI/2, 1), 3);
		mate.active = false;
		Assert.Equal((float)Math.Sqrt(500), me.x_watch(PI/2, 1), 3);
		// The enemy is 26.6 degrees off the look direction; the cone is capped at 45 each side.
		Assert.Equal(0f, me.x_watch(PI/4, 1));
		Assert.Equal(0f, me.x_watch(2*PI, 3));
		Powerup p = sim.powerups[0];
		p.active = true;
		p.pos.Set(-25f, 1f, 15f);
		// The powerup at x -25 lies 15 ahead and kind 6 finds it; kind 2 finds nothing until a
		// bullet is placed.
		Assert.Equal(15f, me.x_watch(2*PI, 6), 3);
		Assert.Equal(0f, me.x_watch(2*PI, 2));
		sim.bullets[0].Set(new Vector3(-38.1f, 0f, 15f), PI/2, 0f, enemy);
		// A bullet Set at x -38.1 stands 1.1 further along its path, at -37, as the next test
		// shows for -10 and -8.9, so it is 3 away.
		Assert.Equal(3f, me.x_watch(2*PI, 2), 3);
		Assert.Equal(0f, me.x_watch(2*PI, 7));
	}

	[Fact]
	public void AimSeesTheFirstBotOnTheLineUnlessAWallIsFirst() {
		Bot me = sim.bots[0], mate = sim.bots[1], enemy = sim.bots[8];
		place(me, -20f, 0f, enemy, 10f, 0f);
		// The block face near x -3 comes before the enemy at 10, so aim finds nothing; the enemy
		// at -10 is then 10 away, and a mate at -15 comes first as -5.
		Assert.Equal(0f, aim(me));
		enemy.pos.Set(-10f, 0f, 0.3f);
		Assert.Equal(10f, aim(me), 3);
		mate.active = true;
		mate.pos.Set(-15f, 0f, 0f);
		Assert.Equal(-5f, aim(me), 3);
		me.dir = -PI/2;
		Assert.Equal(0f, aim(me));
	}

	[Fact]
	public void BulletsStopAtWallsAndAtTheGas() {
		Bullet bullet = sim.bullets[0];
		Bot bot = sim.bots[0];
		bullet.Set(new Vector3(-10f, 0f, 0f), PI/2, 0f, bot);
		Assert.True(bullet.active && bullet.obj.activeSelf && bot.muzzle.activeSelf);
		// The bullet is drawn 1.1 ahead of where it was set, at height 1.4, with the muzzle flash
		// shown.
		near(new Vector3(-8.9f, 1.4f, 0f), bullet.obj.transform.position);
		for (int i=0; i<20 && bullet.active; i++)
			bullet.simulate(DT);
		Assert.False(bullet.active || bullet.obj.activeSelf || bullet.hit.activeSelf);
		Assert.True(bullet.impact.activeSelf);
		// It stops at the block face near x -3 and shows an impact turned back toward the shooter.
		Assert.InRange(bullet.impact.transform.position.x, -3f, -2.4f);
		Assert.Equal(270f, bullet.impact.transform.eulerAngles.y, 2);
		sim.arena.gazRadius = 30f;
		// With the gas radius at 30, a bullet set at x -40, z 15, about 42.7 from the centre,
		// stops on its first step and shows a hit.
		bullet.Set(new Vector3(-40f, 0f, 15f), PI/2, 0f, bot);
		bullet.simulate(DT);
		Assert.False(bullet.active);
		Assert.True(bullet.hit.activeSelf);
	}

	[Fact]
	public void PowerupsFallAndAreTakenByTheBotUnderThem() {
		// One powerup of each kind, energy, armour, bullets and medikit, over a bot.
		for (int k=0; k<4; k++)
			sim.bots[k].pos.Set(sim.powerups[4*k].pos.x, 0f, sim.powerups[4*k].pos.z);
		Powerup armour = sim.powerups[4];
		Assert.Equal(Thing.Kind.PW_ARMOR, armour.kind);
		sim.bots[0].energy = 10f;
		sim.bots[2].gunload = 10;
		sim.bots[3].health = 10f;
		run("wait 10");
		// After 10 s the armour powerup is still falling, at height 30, and nothing is taken.
		Assert.Equal(30f, armour.pos.y, 1);
		Assert.Equal(30f, armour.obj.transform.position.y, 1);
		Assert.Equal(0f, sim.bots[1].armor);
		run("wait 15");
		// By 25 s each is taken: energy and armour to 100, 25 bullets on top of 10, health to at
		// least 95; the armour drop then shows plasma and has risen again.
		Assert.Equal(100f, sim.bots[0].energy);
		Assert.Equal(100f, sim.bots[1].armor);
		Assert.Equal(35, sim.bots[2].gunload);
		Assert.InRange(sim.bots[3].health, 95f, 100f);
		Assert.Equal((int)Thing.Kind.PW_ARMOR, sim.bots[1].x_getTouch());
		Assert.InRange(armour.pos.y, 48f, Powerup.MAX_HEIGHT);
		Assert.True(armour.plasma.activeSelf);
		// A drop placed on the ground is shown there.
		Powerup landed = new Powerup(sim, Thing.Kind.PW_ENERGY, 10f, Powerup.MIN_HEIGHT, 20f);
		landed.simulate(DT);
		Assert.Equal(landed.pos, landed.obj.transform.position);
	}

	[Fact]
	public void AShotHitsTheBotOnItsLineAndTheGunCoolsDown() {
		Bot me = sim.bots[0], enemy = sim.bots[8];
		place(me, -40f, 15f, enemy, -30f, 15f);
		Assert.True(me.x_shoot());
		run("wait 1");
		// One shot uses one bullet and takes 50 health; the gun can't fire again after one second
		// but can after 2.1.
		Assert.Equal(49, me.gunload);
		Assert.Equal(50f, enemy.health);
		Assert.Equal((int)Thing.Kind.BULLET, enemy.x_getTouch());
		Assert.False(me.x_shoot());
		run("wait 1.1");
		Assert.True(me.x_shoot());
	}

	[Fact]
	public void TheGasHurtsBotsOutsideIt() {
		sim.arena.gazRadius = 50f;
		run("wait 1");
		// Outside a gas radius of 50, bot 0 loses 5 health per second while the radius shrinks 0.5
		// per second; the gas object's scale is twice the radius.
		Assert.InRange(sim.bots[0].health, 94.9f, 95.1f);
		Assert.InRange(sim.arena.gazRadius, 49.49f, 49.51f);
		Assert.Equal(99f, sim.GAZ.transform.localScale.x, 2);
	}

	[Fact]
	public void ScriptsWithoutMainOrWithARuntimeErrorKillTheirBots() {
		start("nomain", "x = 1", "boom", "function main() error('boom') end", "idle", IDLE);
		play("4", "idle", "idle", "nomain", "boom");
		// A script without main is refused at play, reported with zero-based team index 2; team
		// 3's runtime error shows after the first step, and both teams lose all 8 mates.
		Assert.Equal("2|7|Can't find main() function", text("editStatus"));
		run("wait 0.02");
		Assert.StartsWith("3|7|", text("editStatus"));
		Assert.Contains("boom", text("editStatus"));
		Assert.Equal(new int[] {8, 8, 0, 0}, sim.mates);
	}

	[Fact]
	public void OneSeedPlaysOneMatch() {
		Vector3[][] seen = new Vector3[3][];
		string[] seeds = {"42", "42", "43"};
		for (int i=0; i<3; i++) {
			start("walker", "function main() walk() while true do if getTouch() > 0 then dir(random()*6) walk() end end end");
			play(seeds[i], "walker", "walker", "walker", "walker");
			run("wait 5");
			seen[i] = Array.ConvertAll(sim.bots, b => b.pos);
		}
		// The same seed gives the same positions after 5 s; another seed gives others.
		Assert.Equal(seen[0], seen[1]);
		Assert.NotEqual(seen[0], seen[2]);
	}
}
