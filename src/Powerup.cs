/*
 * Provides falling pickups: each powerup gets a prefab and an amount by its kind, plus its own
 * plasma effect. The first constructor places it at a random spot clear of arena collision and
 * raises it to MAX_HEIGHT; the second uses given coordinates. simulate drops it at DOWN_SPEED
 * until it rests at MIN_HEIGHT and turns the plasma off.
 */
using UnityEngine;

public class Powerup : Thing {

	public static float DOWN_SPEED = 2f;
	public static float MAX_HEIGHT = 50f;
	public static float MIN_HEIGHT = 1f;
	public static float SIZE = 1f;

	public static float AMOUNT_ENERGY = 100f;
	public static float AMOUNT_ARMOR = 100f;
	public static float AMOUNT_BULLETS = 25f;
	public static float AMOUNT_MEDIKIT = 100f;

	public GameObject obj;
	public GameObject plasma;

	public float amount;

	/// <summary>
	/// Random placement goes through init, which runs before the prefab is created; init touches
	/// only the position.
	/// </summary>
	public Powerup(Sim _sim, Thing.Kind _kind) : base(_sim) {

		kind = _kind;

		plasma = GameObject.Instantiate(sim.PLASMA);

		active = true;

		init();

		switch (kind) {
		case Thing.Kind.PW_ENERGY:
			obj = GameObject.Instantiate(sim.PW_ENERGY);
			obj.SetActive(true);
			amount = AMOUNT_ENERGY;
			break;

		case Thing.Kind.PW_ARMOR:
			obj = GameObject.Instantiate(sim.PW_ARMOR);
			obj.SetActive(true);
			amount = AMOUNT_ARMOR;
			break;

		case Thing.Kind.PW_BULLETS:
			obj = GameObject.Instantiate(sim.PW_BULLETS);
			obj.SetActive(true);
			amount = AMOUNT_BULLETS;
			break;

		case Thing.Kind.PW_MEDIKIT:
			obj = GameObject.Instantiate(sim.PW_MEDIKIT);
			obj.SetActive(true);
			amount = AMOUNT_MEDIKIT;
			break;
		}
	}

	/// <summary>
	/// Uses the given position with size 0 and does not call init, so there is no random placement
	/// and no lift to MAX_HEIGHT.
	/// </summary>
	public Powerup(Sim _sim, Thing.Kind _kind, float _x, float _y, float _z) : base(_sim, _x, _y, _z, 0f) {

		kind = _kind;

		plasma = GameObject.Instantiate(sim.PLASMA);

		active = true;

		switch (kind) {
		case Thing.Kind.PW_ENERGY:
			obj = GameObject.Instantiate(sim.PW_ENERGY);
			obj.SetActive(true);
			amount = AMOUNT_ENERGY;
			break;

		case Thing.Kind.PW_ARMOR:
			obj = GameObject.Instantiate(sim.PW_ARMOR);
			obj.SetActive(true);
			amount = AMOUNT_ARMOR;
			break;

		case Thing.Kind.PW_BULLETS:
			obj = GameObject.Instantiate(sim.PW_BULLETS);
			obj.SetActive(true);
			amount = AMOUNT_BULLETS;
			break;

		case Thing.Kind.PW_MEDIKIT:
			obj = GameObject.Instantiate(sim.PW_MEDIKIT);
			obj.SetActive(true);
			amount = AMOUNT_MEDIKIT;
			break;
		}
	}

	public void init() {
		active = true;
		
		// Collision is tested at ground height, where the pickup will land.
		pos.y = MIN_HEIGHT;
		do {
			// Draws x and z uniformly in a square from 0 to arena SIZE and retries until the spot
			// clears collision with a margin of Powerup.SIZE.
			pos.x = sim.mtRandom.NextFloat() * sim.arena.SIZE;
			pos.z = sim.mtRandom.NextFloat() * sim.arena.SIZE;
		} while (sim.arena.collision(pos, Powerup.SIZE));

		// The drop then starts high above that spot.
		pos.y = MAX_HEIGHT;
	}

	public void simulate(float dt) {
		if (pos.y > MIN_HEIGHT) {
			pos.y -= DOWN_SPEED*dt;
		}
		// Clamped so the drop lands exactly at MIN_HEIGHT; for example, falling from 50 at 2
		// per second takes about 24.5 s. A drop placed at or below it is landed at once.
		if (pos.y <= MIN_HEIGHT) {
			plasma.SetActive(false);
			pos.y = MIN_HEIGHT;
		}
		obj.transform.position = pos;
	}
}
