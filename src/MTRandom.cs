/// <summary>
/// The game's seeded generator, a Mersenne Twister (MT19937): one seed always gives the same
/// sequence, so one seed replays the same match.
/// </summary>
public class MTRandom {
	private static int N = 624;
	private static int M = 397;

	private uint[] mt = new uint[N];
	private int index;

	public MTRandom(uint seed) {
		mt[0] = seed;
		for (index=1; index<N; index++) {
			mt[index] = (uint)(1812433253u * (mt[index-1] ^ (mt[index-1] >> 30)) + index);
		}
	}

	/// <summary>
	/// The top 24 bits of the next number, so the result is in [0,1) and never rounds up to 1.
	/// </summary>
	public float NextFloat() {
		if (index >= N) {
			for (int k=0; k<N; k++) {
				uint y = (mt[k] & 0x80000000u) | (mt[(k+1) % N] & 0x7fffffffu);
				mt[k] = mt[(k+M) % N] ^ (y >> 1) ^ ((y & 1u) * 0x9908b0dfu);
			}
			index = 0;
		}
		uint x = mt[index++];
		x ^= x >> 11;
		x ^= (x << 7) & 0x9d2c5680u;
		x ^= (x << 15) & 0xefc60000u;
		x ^= x >> 18;
		return (x >> 8) * (1f / 16777216f);
	}
}
