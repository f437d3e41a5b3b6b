namespace Smacker {
	/// <summary>
	/// Huffman tree for 8-bit values, stored as Huff16 stores its tree.
	/// </summary>
	internal sealed class Huff8 {
		private uint[] tree = new uint[1];
		private int size;
		private const uint Branch = 0x8000_0000;
		// 256 leaves and 255 branches.
		private const int Limit = 511;

		bool BuildRec(ref BitStream bs) {
			if (size >= Limit) {
				SmackerFile.Log?.Invoke("libsmacker: huff8 size exceeded");
				return false;
			}
			var flag = bs.Read1();
			if (flag < 0) return false;
			if (flag != 0) {
				var pos = size++;
				if (!BuildRec(ref bs)) return false;
				tree[pos] = Branch | (uint)size;
				return BuildRec(ref bs);
			}
			var v = bs.Read8();
			if (v < 0) return false;
			tree[size++] = (uint)v;
			return true;
		}

		public bool Build(ref BitStream bs) {
			var bit = bs.Read1();
			if (bit < 0) return false;
			size = 0;
			// An absent tree is a single leaf of 0, which Lookup returns without reading bits.
			tree = new uint[bit != 0 ? Limit : 1];
			if (bit == 0) return true;
			if (!BuildRec(ref bs)) { SmackerFile.Log?.Invoke("libsmacker: failed to build huff8 tree"); return false; }
			bit = bs.Read1();
			if (bit != 0) { SmackerFile.Log?.Invoke("libsmacker: huff8 final get_bit returned " + bit); return false; }
			return true;
		}

		public int Lookup(ref BitStream bs) {
			var pos = 0;
			while ((tree[pos] & Branch) != 0) {
				var bit = bs.Read1();
				if (bit < 0) return -1;
				pos = bit != 0 ? (int)(tree[pos] & ~Branch) : pos + 1;
			}
			return (int)tree[pos];
		}
	}
}
