namespace Smacker {
	/// <summary>
	/// Huffman tree for 16-bit values, built from a low and a high 8-bit tree.
	/// Leaves that match one of three cached values are stored as the cache
	/// index, and every lookup moves its result to the front of the cache.
	/// </summary>
	/// <remarks>
	/// This type is not thread safe.
	/// </remarks>
	internal sealed class Huff16 {
		private uint[] tree;
		private int size;
		/// <summary>
		/// A set Branch bit marks an inner node whose low bits hold the index of its 1-bit child,
		/// and its 0-bit child is always the next slot. A set Cache bit marks a leaf that holds a
		/// cache index, not a value.
		/// </summary>
		private const uint Branch    = 0x8000_0000;
		private const uint Cache     = 0x4000_0000;
		private const uint LeafMask  = 0x3FFF_FFFF;

		ushort cache0, cache1, cache2;
		/// <summary>Resets the three cache entries.</summary>
		public void ResetCache() => cache0 = cache1 = cache2 = 0;

		ushort CacheAt(uint i) => i switch { 1 => cache1, 0 => cache0, _ => cache2 };

		bool BuildRec(ref BitStream bs, Huff8 low8, Huff8 hi8, int limit) {
			if (size >= limit) {
				SmackerFile.Log?.Invoke("libsmacker: huff16 size exceeded");
				return false;
			}
			var flag = bs.Read1();
			if (flag < 0) return false;
			if (flag != 0) {
				var pos = size++;
				if (!BuildRec(ref bs, low8, hi8, limit)) return false;
				// The 1-bit child's index is known only after the whole 0-bit subtree is written,
				// so the slot is reserved first and filled in here.
				tree[pos] = Branch | (uint)size;
				if (!BuildRec(ref bs, low8, hi8, limit)) return false;
			} else {
				int lo = low8.Lookup(ref bs);
				if (lo < 0) return false;
				int hi = hi8.Lookup(ref bs);
				if (hi < 0) return false;
				var v = (uint)(lo | (hi << 8));
				if      (v == cache0) v = Cache | 0;   // CACHE entries are encoded
				else if (v == cache1) v = Cache | 1;   // by their index so the slot can
				else if (v == cache2) v = Cache | 2;   // change as the cache rotates
				tree[size++] = v;
			}
			return true;
		}

		public bool Build(ref BitStream bs, uint allocSize) {
			var bit = bs.Read1();
			if (bit < 0) return false;
			size = 0;
			if (bit != 0) {
				var low8 = new Huff8();
				var hi8  = new Huff8();
				if (!low8.Build(ref bs)) { SmackerFile.Log?.Invoke("libsmacker: failed to build huff16 LOW tree"); return false; }
				if (!hi8.Build(ref bs))  { SmackerFile.Log?.Invoke("libsmacker: failed to build huff16 HIGH tree"); return false; }
				int c0l = bs.Read8(), c0h = bs.Read8(), c1l = bs.Read8(), c1h = bs.Read8(), c2l = bs.Read8(), c2h = bs.Read8();
				if ((c0l | c0h | c1l | c1h | c2l | c2h) < 0) { SmackerFile.Log?.Invoke("libsmacker: huff16 cache values ran out of bits"); return false; }
				cache0 = (ushort)(c0l | (c0h << 8));
				cache1 = (ushort)(c1l | (c1h << 8));
				cache2 = (ushort)(c2l | (c2h << 8));
				// The tree gets (allocSize - 12) / 4 entries, so 1036 gives 256 entries.
				if (allocSize < 12 || (allocSize & 3) != 0 || allocSize > 0x7FFF_FFFF) {
					SmackerFile.Log?.Invoke($"libsmacker: illegal value {allocSize} for huff16 alloc_size");
					return false;
				}
				var limit = (int)((allocSize - 12) / 4);
				tree = new uint[System.Math.Max(limit, 1)];
				if (!BuildRec(ref bs, low8, hi8, limit)) { SmackerFile.Log?.Invoke("libsmacker: failed to build huff16 tree"); return false; }
				// The stream must fill exactly as many slots as the header declared.
				if (limit != size) { SmackerFile.Log?.Invoke("libsmacker: failed to completely decode huff16 tree"); return false; }
			} else {
				// With an empty tree, Lookup reads no bits and always yields 0.
				tree = new uint[1];
				return true;
			}
			// The tree must be followed by a zero bit.
			bit = bs.Read1();
			if (bit != 0) { SmackerFile.Log?.Invoke("libsmacker: huff16 final get_bit returned " + bit); return false; }
			return true;
		}

		public int Lookup(ref BitStream bs) {
			var t = tree;
			int pos = 0;
			while ((t[pos] & Branch) != 0) {
				var bit = bs.Read1();
				if (bit < 0) return -1;
				pos = bit != 0 ? (int)(t[pos] & LeafMask) : pos + 1;
			}
			var v = t[pos];
			var r = (int)((v & Cache) != 0 ? CacheAt(v & LeafMask) : v);
			// A new value is pushed to the front. With a cache of (a, b, c), looking up d gives
			// (d, a, b), and looking up a leaves the cache unchanged.
			if (cache0 != r) {
				cache2 = cache1; cache1 = cache0; cache0 = (ushort)r;
			}
			return r;
		}
	}
}
