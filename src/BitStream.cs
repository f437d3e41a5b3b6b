using System;

namespace Smacker {
	/// <summary>
	/// Reads bits from the lowest bit of each byte first. Both reads return -1 once the data is used up.
	/// </summary>
	internal ref struct BitStream {
		readonly ReadOnlySpan<byte> data;
		int pos;

		public BitStream(ReadOnlySpan<byte> data) { this.data = data; pos = 0; }

		public int Read1() {
			if (pos >= data.Length * 8) return -1;
			var bit = (data[pos >> 3] >> (pos & 7)) & 1;
			pos++;
			return bit;
		}

		public int Read8() {
			if (pos + 8 > data.Length * 8) return -1;
			var v = 0;
			for (var i = 0; i < 8; i++) v |= Read1() << i;
			return v;
		}
	}
}
