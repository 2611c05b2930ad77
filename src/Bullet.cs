/*
 * Moves one laser shot: a bullet is created inactive, Set places it at the firing bot's gun with
 * that team's color and plays the muzzle flash, and simulate moves it in a straight line at SPEED.
 * When it hits arena geometry it shows the impact effect, and when it goes past the gas radius it
 * shows the hit effect; either way it deactivates until Set is called again.
 */
using System;
using UnityEngine;

using VolumetricLines;

public class Bullet : Thing {

	public static float SPEED = 30f;
	public static float W_UP = 1.4f;
	public static float W_FORW = 1.1f;
	public static float W_RIGHT = 0.15f;
	public static float DAMAGE = 50f;

	public Bot bot;

	public GameObject obj;
	public GameObject impact;
	public GameObject hit;

	/// <summary>
	/// Starts at SPEED and is not changed anywhere in this class.
	/// </summary>
	public float vel = SPEED;
	public float dir;

	Color laser_red = new Color(1f, 0f, 0f);
	Color laser_orange = new Color(1f, 0.5f, 0f);
	/// <summary>
	/// This yellow is at half intensity, dimmer than the other colors.
	/// </summary>
	Color laser_yellow = new Color(0.5f, 0.5f, 0f);
	Color laser_cyan = new Color(0f, 0f, 1f);

	public Bullet(Sim _sim, GameObject _obj, GameObject _imp, GameObject _hit) : base(_sim) {

		kind = Thing.Kind.BULLET;
		obj = _obj;
		impact = _imp;
		hit = _hit;

		init();
	}

	public void init() {
		active = false;
	}

	/// <summary>
	/// Lifts and advances the spawn point to gun height ahead of the body; offs moves the muzzle
	/// flash further along the firing direction and W_RIGHT shifts it sideways.
	/// </summary>
	public void Set(Vector3 _pos, float _dir, float offs, Bot _bot) {
		bot = _bot;

		Color my_color = laser_red;
		switch (bot.team) {
			case 0: my_color = laser_red; break; // red
			case 1: my_color = laser_yellow; break; // gold
			case 2: my_color = laser_orange; break; // orange
			case 3: my_color = laser_cyan; break; // cyan
		}

		obj.GetComponent<VolumetricLineBehavior>().LineColor = my_color;

		Transform posit = obj.transform;

		posit.position = _pos;
		posit.eulerAngles = new Vector3(0, _dir*180f/(float)Math.PI, 0);
		// The offsets use the transform's own axes after rotation, so forward follows _dir.
		posit.position += Bullet.W_UP * posit.up + Bullet.W_FORW * posit.forward;

		bot.muzzle.transform.position = posit.position + offs*posit.forward + W_RIGHT*posit.right;
		// The flash is turned 270 degrees relative to the shot direction.
		bot.muzzle.transform.eulerAngles = new Vector3(0, _dir*180f/(float)Math.PI + 270f, 0);

		pos = posit.position;		
		dir = _dir;
		active = true;
	
		obj.SetActive(true);
		impact.SetActive(false);
		hit.SetActive(false);
		bot.muzzle.SetActive(true);
		bot.muzzle.GetComponent<ParticleSystem>().Play();
	}

	public void simulate(float dt) {
		if (vel > 0) {
			// At 30 units per second and dt 0.02 a bullet moves 0.6 per step, and collision is
			// tested only at the new point.
			float sp = vel * dt;
			pos.x = pos.x + sp * Mathf.Sin(dir);
			pos.z = pos.z + sp * Mathf.Cos(dir);

			obj.transform.position = pos;

			if (sim.arena.collision(pos, 0f)) {
				impact.transform.position = obj.transform.position;
				Vector3 imp = obj.transform.eulerAngles;
				imp.y += 180f;
				impact.transform.eulerAngles = imp;

				impact.SetActive(true);
				impact.GetComponent<ParticleSystem>().Play();

				obj.SetActive(false);
				active = false;

			} else if (pos.x*pos.x + pos.z*pos.z > sim.arena.gazRadius*sim.arena.gazRadius) {
				hit.transform.position = obj.transform.position;
				Vector3 imp = obj.transform.eulerAngles;
				imp.y += 180f;
				hit.transform.eulerAngles = imp;

				hit.SetActive(true);
				hit.GetComponent<ParticleSystem>().Play();

				obj.SetActive(false);
				active = false;
			}
		}
	}


}
