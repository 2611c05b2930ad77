/*
 * Base object with kind, position and half-size, giving squared distance from the origin and a
 * square overlap test on x and z.
 */
using UnityEngine;

public class Thing {
	public Kind kind;
	public Sim sim;
	public bool active;
	public Vector3 pos = new Vector3();
	public float size;
	public static float LARGEST = 2*Bot.SIZE;
	public enum Kind {NOTHING=0, BOT=1, BULLET=2, PW_ENERGY=3, PW_ARMOR=4, PW_MEDIKIT=5, PW_BULLETS=6 ,ARENA=99};

	public Thing(Sim _sim) {
		sim = _sim;
	}
	public Thing(Sim _sim,float x,float y,float z,float _size) {
		sim = _sim;
		pos.Set(x,y,z);
		size = _size;
	}
	/// <summary>
	/// Squared distance from the origin on x and z; y is ignored.
	/// </summary>
	public float dist2() {
		return pos.x*pos.x+pos.z*pos.z;
	}
	public bool collision12(Thing t2) {
		float d = size+t2.size;
		return Mathf.Abs(t2.pos.x-pos.x)<d && Mathf.Abs(t2.pos.z-pos.z)<d;
	}
	public bool collision(Thing t2) {
		float d = size+t2.size;
		return (Mathf.Abs(t2.pos.x-pos.x)<d && Mathf.Abs(t2.pos.z-pos.z)<d);
	}
}
