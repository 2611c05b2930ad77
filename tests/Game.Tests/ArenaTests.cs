using System;
using UnityEngine;
using Xunit;

public class ArenaTests {
	Arena arena = new Arena(null);

	[Fact]
	public void CollisionGrowsWallsAndBlocksBySize() {
		// A wall limit touched exactly is allowed, a block edge touched exactly is not a collision.
		Assert.False(arena.collision(new Vector3(97f, 0f, 0f), 2f));
		Assert.True(arena.collision(new Vector3(97.1f, 0f, 0f), 2f));
		Assert.False(arena.collision(new Vector3(5f, 0f, 0f), 2f));
		Assert.True(arena.collision(new Vector3(4.9f, 0f, 0f), 2f));
		Assert.False(arena.collision(new Vector3(15f, 0f, 15f), 2f));
		// The blocks at x 60 and z 60 stretch outward to 75.
		Assert.True(arena.collision(new Vector3(60f, 0f, -74f), 0f));
		Assert.True(arena.collision(new Vector3(74f, 0f, 60f), 0f));
		Assert.False(arena.collision(new Vector3(0f, 0f, 74f), 0f));
	}

	[Fact]
	public void SightStopsAtTheNearestWallOrBlockFace() {
		float east = (float)(Math.PI/2);
		Assert.Equal(99f, arena.sight(new Vector3(0f, 0f, 10f), east), 3);
		Assert.Equal(17f, arena.sight(new Vector3(-20f, 0f, 2.9f), east), 3);
		// Along +z exactly: the block at z 60 faces the ray at 57.
		Assert.Equal(47f, arena.sight(new Vector3(0f, 0f, 10f), 0f), 3);
		// Looking -z from z 90 at x 60, the block's extension ends at z 75.
		Assert.Equal(15f, arena.sight(new Vector3(60f, 0f, 90f), (float)Math.PI), 3);
	}

	[Fact]
	public void SightPassesBesideABlock() {
		Assert.Equal(119f, arena.sight(new Vector3(-20f, 0f, 4f), (float)(Math.PI/2)), 3);
	}
}

public class ThingTests {
	[Fact]
	public void SquareFootprintsOverlapOnlyWithinTheSumOfSizes() {
		Thing a = new Thing(null, 0f, 0f, 0f, 0.4f);
		Assert.True(a.collision(new Thing(null, -0.7f, 0f, 0.7f, 0.4f)));
		Assert.False(a.collision(new Thing(null, -0.8f, 0f, 0f, 0.4f)));
		Assert.False(a.collision(new Thing(null, 0f, 0f, 0.9f, 0.4f)));
		Assert.False(a.collision12(new Thing(null, -5f, 0f, 0f, 0.4f)));
	}
}

public class MTRandomTests {
	[Fact]
	public void OneSeedGivesOneSequenceInZeroToOne() {
		MTRandom a = new MTRandom(5489u), b = new MTRandom(5489u);
		// 3499211612 is MT19937's first number for seed 5489; the float keeps its top 24 bits.
		Assert.Equal((3499211612u >> 8) / 16777216f, a.NextFloat());
		b.NextFloat();
		for (int i=0; i<2000; i++) {
			float f = a.NextFloat();
			Assert.Equal(f, b.NextFloat());
			Assert.InRange(f, 0f, 0.99999995f);
		}
		Assert.NotEqual(new MTRandom(1u).NextFloat(), new MTRandom(2u).NextFloat());
	}
}
