/*
 * Models a square arena with walls at ±SIZE on x and z. Inside are square pillars at the centre,
 * at (±30,±30) and on the axes at distance 60, plus L-shaped corner blocks around (±60,±60) whose
 * arms stretch 5*BLOCK_SIZE outward. collision tests whether a body of half-size size overlaps a
 * wall or pillar. sight casts a ray in the x–z plane and returns the distance to the first wall or
 * pillar face it reaches. Both methods hard-code the same layout, so moving or adding a block
 * means editing both in step, and y is ignored throughout.
 */
using UnityEngine;

public class Arena {
	public Sim sim;
	public float GAZ_SPEED = 0.5f;
	public float GAZ_DAMAGE = 5;
	public float GAZ_START = 150;
    public float gazRadius = 150;
    /// <summary>
    /// Half-width of the playfield: the walls sit at x and z equal to ±SIZE.
    /// </summary>
    public float SIZE = 99;
    /// <summary>
    /// Half-width of every pillar; corner arms reach BLOCK_SIZE*5 past their centre on the outward
    /// side instead of BLOCK_SIZE.
    /// </summary>
    public float BLOCK_SIZE = 3;

	public Arena(Sim _sim) {
		sim = _sim;
	}

	/// <summary>
	/// Treats the body as a square of half-side size and grows each obstacle by that amount, so the
	/// test only asks whether the centre lies inside an enlarged box. With BLOCK_SIZE 3 and size 1,
	/// the centre pillar hits when |x|&lt;4 and |z|&lt;4, and a wall hits past ±98. Comparisons are
	/// strict, so exact touching is not a collision.
	/// </summary>
	public bool collision(Vector3 pos,float size) {
		return (pos.x<-SIZE+size || pos.x>SIZE-size || pos.z<-SIZE+size || pos.z>SIZE-size ||
		(pos.x> -BLOCK_SIZE-size && pos.x<BLOCK_SIZE+size && pos.z>-BLOCK_SIZE-size && pos.z<BLOCK_SIZE+size) ||
		(pos.x> -BLOCK_SIZE-size && pos.x<BLOCK_SIZE+size && pos.z>-60-BLOCK_SIZE-size && pos.z<-60+BLOCK_SIZE+size) ||
		(pos.x> -BLOCK_SIZE-size && pos.x<BLOCK_SIZE+size && pos.z>60-BLOCK_SIZE-size && pos.z<60+BLOCK_SIZE+size) ||
		(pos.x> 60-BLOCK_SIZE-size && pos.x<60+BLOCK_SIZE+size && pos.z>-BLOCK_SIZE-size && pos.z<BLOCK_SIZE+size) ||
		(pos.x> 60-BLOCK_SIZE-size && pos.x<60+BLOCK_SIZE+size && pos.z>60-BLOCK_SIZE-size && pos.z<60+BLOCK_SIZE*5+size) ||
		(pos.x> 60-BLOCK_SIZE-size && pos.x<60+BLOCK_SIZE+size && pos.z>-60-BLOCK_SIZE*5-size && pos.z<-60+BLOCK_SIZE+size) ||
		(pos.x> -60-BLOCK_SIZE-size && pos.x<-60+BLOCK_SIZE+size && pos.z>-BLOCK_SIZE-size && pos.z<BLOCK_SIZE+size) ||
		(pos.x> -60-BLOCK_SIZE-size && pos.x<-60+BLOCK_SIZE+size && pos.z>-60-BLOCK_SIZE*5-size && pos.z<-60+BLOCK_SIZE+size) ||
		(pos.x> -60-BLOCK_SIZE-size && pos.x<-60+BLOCK_SIZE+size && pos.z>60-BLOCK_SIZE-size && pos.z<60+BLOCK_SIZE*5+size) ||
		(pos.x> -30-BLOCK_SIZE-size && pos.x<-30+BLOCK_SIZE+size && pos.z>-30-BLOCK_SIZE-size && pos.z<-30+BLOCK_SIZE+size) ||
		(pos.x> -30-BLOCK_SIZE-size && pos.x<-30+BLOCK_SIZE+size && pos.z>30-BLOCK_SIZE-size && pos.z<30+BLOCK_SIZE+size) ||
		(pos.x> 30-BLOCK_SIZE-size && pos.x<30+BLOCK_SIZE+size && pos.z>30-BLOCK_SIZE-size && pos.z<30+BLOCK_SIZE+size) ||
		(pos.x> 30-BLOCK_SIZE-size && pos.x<30+BLOCK_SIZE+size && pos.z>-30-BLOCK_SIZE-size && pos.z<-30+BLOCK_SIZE+size) ||
		(pos.x> -60-BLOCK_SIZE*5-size && pos.x<-60+BLOCK_SIZE+size && pos.z>-60-BLOCK_SIZE-size && pos.z<-60+BLOCK_SIZE+size) ||
		(pos.x> -60-BLOCK_SIZE*5-size && pos.x<-60+BLOCK_SIZE+size && pos.z>60-BLOCK_SIZE-size && pos.z<60+BLOCK_SIZE+size) ||
		(pos.x> 60-BLOCK_SIZE-size && pos.x<60+BLOCK_SIZE*5+size && pos.z>60-BLOCK_SIZE-size && pos.z<60+BLOCK_SIZE+size) ||
		(pos.x> 60-BLOCK_SIZE-size && pos.x<60+BLOCK_SIZE*5+size && pos.z>-60-BLOCK_SIZE-size && pos.z<-60+BLOCK_SIZE+size)			
		);
	}

	/// <summary>
	/// dir is an angle in radians measured from +z toward +x, since x uses sin and z uses cos. The
	/// direction vector has unit length, so each parametric k below is also a distance. Rays
	/// parallel to an axis take their own branches, so the general path never divides by zero.
	/// </summary>
	public float sight(Vector3 pos, float dir) {
		float dX = Mathf.Sin(dir); // cos and sin values cached for optimisation
		float dZ = Mathf.Cos(dir);
		// r holds the nearest hit so far and starts far beyond any wall, so the first candidate
		// always replaces it.
		float x,z,r = 999999f,k;
		// Ray along z: start with the distance to the wall ahead, then, if x lies in a pillar
		// column, try each face of the pillars in that column, keeping k = face − pos.z when it is
		// positive and below r. At (0,0,-20) with dir 0, r = 119, then the centre pillar's face at
		// -3 gives k = 17, which is returned.
		if(dX==0) {
			r = dZ>0 ? SIZE-pos.z : pos.z+SIZE;
			if(pos.x>-BLOCK_SIZE && pos.x<BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
			} else if(pos.x>60-BLOCK_SIZE && pos.x<60+BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE*5-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE*5-pos.z;
				if(k>0 && k<r)
					r = k;
			} else if(pos.x>-60-BLOCK_SIZE && pos.x<-60+BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE*5-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE*5-pos.z;
				if(k>0 && k<r)
					r = k;
			} else if((pos.x>-30-BLOCK_SIZE && pos.x<-30+BLOCK_SIZE) || (pos.x>30-BLOCK_SIZE && pos.x<30+BLOCK_SIZE)) {
				k = -30-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -30+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 30-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 30+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
			} else if((pos.x>-60-BLOCK_SIZE*5 && pos.x<-60+BLOCK_SIZE) || (pos.x>60-BLOCK_SIZE && pos.x<60+BLOCK_SIZE*5)) {
				k = -60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE-pos.z;
				if(k>0 && k<r)
					r = k;
			}
			return r;
		}
		// Ray along x: the same scheme as the branch above, with x and z swapped.
		if(dZ==0) {
			r = dX>0 ? SIZE-pos.x : pos.x+SIZE;
			if(pos.z>-BLOCK_SIZE && pos.z<BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
			} else if(pos.z>60-BLOCK_SIZE && pos.z<60+BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE*5-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE*5-pos.x;
				if(k>0 && k<r)
					r = k;
			} else if(pos.z>-60-BLOCK_SIZE && pos.z<-60+BLOCK_SIZE) {
				k = -BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60-BLOCK_SIZE*5-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE*5-pos.x;
				if(k>0 && k<r)
					r = k;
			} else if((pos.z>-30-BLOCK_SIZE && pos.z<-30+BLOCK_SIZE) || (pos.z>30-BLOCK_SIZE && pos.z<30+BLOCK_SIZE)) {
				k = -30-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -30+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 30-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 30+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
			} else if((pos.z>-60-BLOCK_SIZE*5 && pos.z<-60+BLOCK_SIZE) || (pos.z>60-BLOCK_SIZE && pos.z<60+BLOCK_SIZE*5)) {
				k = -60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = -60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60-BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
				k = 60+BLOCK_SIZE-pos.x;
				if(k>0 && k<r)
					r = k;
			}
			return r;
		}
		// General ray: the wall distance on each axis is (wall − pos)/d, and the smaller one
		// bounds r. From the origin with dX 0.6 and dZ 0.8, 99/0.6 = 165 and 99/0.8 = 123.75, so r
		// = 123.75.
		if(dX>0) {
			x=SIZE;
			k = (x-pos.x)/dX;
			if(k<r)
				r=k;
		} else if(dX<0) {
			x=-SIZE;
			k = (x-pos.x)/dX;
			if(k<r)
				r=k;
		}
		if(dZ>0) {
			z=SIZE;
			k = (z-pos.z)/dZ;
			if(k<r)
				r=k;
		} else if(dZ<0) {
			z=-SIZE;
			k = (z-pos.z)/dZ;
			if(k<r)
				r=k;
		}
		// block near me
		x=-BLOCK_SIZE;float k1=(x-pos.x)/dX;
		x=BLOCK_SIZE;float k2=(x-pos.x)/dX;
		// Each block of this kind handles one slab between two parallel face lines: k1 and k2 are
		// the ray's distances to them, and the nearer positive one is taken as the entry point. It
		// counts only if nearer than r and the other coordinate there falls inside a pillar on
		// that slab. From (-10,0,0) with dX 0.6, dZ 0.8, k1 = 7/0.6 ≈ 11.67 and z ≈ 9.33, outside
		// every band, so r is unchanged.
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-BLOCK_SIZE && z<BLOCK_SIZE) || (z>-60-BLOCK_SIZE && z<-60+BLOCK_SIZE) || (z>60-BLOCK_SIZE && z<60+BLOCK_SIZE))
				r=k1;
		}
		// The x-slab at 60 covers the axis pillar and the vertical corner arms, hence the
		// 5*BLOCK_SIZE limits on z.
		x=60-BLOCK_SIZE;k1=(x-pos.x)/dX;
		x=60+BLOCK_SIZE;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-BLOCK_SIZE && z<BLOCK_SIZE) || (z>-60-BLOCK_SIZE*5 && z<-60+BLOCK_SIZE) || (z>60-BLOCK_SIZE && z<60+BLOCK_SIZE*5))
				r=k1;
		}
		x=-60-BLOCK_SIZE;k1=(x-pos.x)/dX;
		x=-60+BLOCK_SIZE;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-BLOCK_SIZE && z<BLOCK_SIZE) || (z>-60-BLOCK_SIZE*5 && z<-60+BLOCK_SIZE) || (z>60-BLOCK_SIZE && z<60+BLOCK_SIZE*5))
				r=k1;
		}
		x=-30-BLOCK_SIZE;k1=(x-pos.x)/dX;
		x=-30+BLOCK_SIZE;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-30-BLOCK_SIZE && z<-30+BLOCK_SIZE) || (z>30-BLOCK_SIZE && z<30+BLOCK_SIZE))
				r=k1;
		}
		x=30-BLOCK_SIZE;k1=(x-pos.x)/dX;
		x=30+BLOCK_SIZE;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-30-BLOCK_SIZE && z<-30+BLOCK_SIZE) || (z>30-BLOCK_SIZE && z<30+BLOCK_SIZE))
				r=k1;
		}
		// This slab spans the whole horizontal corner arm, so a single entry test serves the
		// corner blocks at both z = -60 and z = 60.
		x=-60-BLOCK_SIZE*5;k1=(x-pos.x)/dX;
		x=-60+BLOCK_SIZE;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-60-BLOCK_SIZE && z<-60+BLOCK_SIZE) || (z>60-BLOCK_SIZE && z<60+BLOCK_SIZE))
				r=k1;
		}
		x=60-BLOCK_SIZE;k1=(x-pos.x)/dX;
		x=60+BLOCK_SIZE*5;k2=(x-pos.x)/dX;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			z=dZ*k1+pos.z;
			if((z>-60-BLOCK_SIZE && z<-60+BLOCK_SIZE) || (z>60-BLOCK_SIZE && z<60+BLOCK_SIZE))
				r=k1;
		}
		// The z-slabs repeat the scheme with roles swapped: k comes from the z face lines, then x
		// at the hit is checked against the pillars on that slab.
		z=-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-BLOCK_SIZE && x<BLOCK_SIZE) || (x>-60-BLOCK_SIZE && x<-60+BLOCK_SIZE) || (x>60-BLOCK_SIZE && x<60+BLOCK_SIZE))
				r=k1;
		}
		z=60-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=60+BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-BLOCK_SIZE && x<BLOCK_SIZE) || (x>-60-BLOCK_SIZE*5 && x<-60+BLOCK_SIZE) || (x>60-BLOCK_SIZE && x<60+BLOCK_SIZE*5))
				r=k1;
		}
		z=-60-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=-60+BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-BLOCK_SIZE && x<BLOCK_SIZE) || (x>-60-BLOCK_SIZE*5 && x<-60+BLOCK_SIZE) || (x>60-BLOCK_SIZE && x<60+BLOCK_SIZE*5))
				r=k1;
		}
		z=-30-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=-30+BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-30-BLOCK_SIZE && x<-30+BLOCK_SIZE) || (x>30-BLOCK_SIZE && x<30+BLOCK_SIZE))
				r=k1;
		}
		z=30-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=30+BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-30-BLOCK_SIZE && x<-30+BLOCK_SIZE) || (x>30-BLOCK_SIZE && x<30+BLOCK_SIZE))
				r=k1;
		}
		z=-60-BLOCK_SIZE*5;k1=(z-pos.z)/dZ;
		z=-60+BLOCK_SIZE;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-60-BLOCK_SIZE && x<-60+BLOCK_SIZE) || (x>60-BLOCK_SIZE && x<60+BLOCK_SIZE))
				r=k1;
		}
		z=60-BLOCK_SIZE;k1=(z-pos.z)/dZ;
		z=60+BLOCK_SIZE*5;k2=(z-pos.z)/dZ;
		if(k2>0) {
			if(k1<0 || k1>k2)
				k1=k2;
		}
		if(k1>0 && k1<r) {
			x=dX*k1+pos.x;
			if((x>-60-BLOCK_SIZE && x<-60+BLOCK_SIZE) || (x>60-BLOCK_SIZE && x<60+BLOCK_SIZE))
				r=k1;
		}

		// r only ever decreases from the wall distance, so the result never exceeds it.
		return r;
	}
}
