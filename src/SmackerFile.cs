/*
 * Opens an SMK file, checks its 104-byte header, reads the frame size and frame type tables,
 * builds four Huff16 video trees, and then decodes one frame per Next call into Palette, the
 * padded 8-bit Video buffer and per-track audio. In Memory mode the whole file is held in head and
 * the stream is closed. In Disk mode head keeps only the header and tables, and each frame is read
 * from the stream when it is decoded. Palette and Video carry over from the previous frame, so
 * frames must be decoded in order from First. The mask set by EnableAll is 0 until it is set, and
 * then no part of a frame is decoded.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Smacker {
	public sealed class SmackerAudioTrack {
		public bool Exists { get; }
		public SmackerAudioCompression Compression { get; }
		public int Rate { get; }
		public int Channels { get; }
		public int BitDepth { get; }

		/// <summary>
		/// Unpacks one header word. The low 24 bits are the rate, bit 30 marks the track as
		/// present, bit 28 means stereo and bit 29 means 16-bit. Bits 26–27 pick Bink ahead of bit
		/// 31, which picks DPCM. For example, 0xC000_1F40 gives a present, DPCM, 8000 Hz, mono,
		/// 8-bit track.
		/// </summary>
		internal SmackerAudioTrack(uint flags) {
			Exists = (flags & 0x4000_0000) != 0;
			Compression = (flags & 0x0C00_0000) != 0 ? SmackerAudioCompression.Bink
				: (flags & 0x8000_0000) != 0 ? SmackerAudioCompression.Dpcm : SmackerAudioCompression.Raw;
			Rate = (int)(flags & 0xFF_FFFF);
			Channels = (flags & 0x1000_0000) != 0 ? 2 : 1;
			BitDepth = (flags & 0x2000_0000) != 0 ? 16 : 8;
		}
	}

	/// <summary>
	/// Decodes an SMK file frame by frame: the palette, the 8-bit pixels and the enabled audio tracks.
	/// </summary>
	public sealed class SmackerFile : IDisposable {
		/// <summary>
		/// Static and shared by every instance; while it is null, messages are dropped. Fail adds
		/// the "libsmacker: " prefix.
		/// </summary>
		public static Action<string> Log { get; set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int FrameCount { get; private set; }
		public int MicrosecondsPerFrame { get; private set; }
		public SmackerYScale YScale { get; private set; }
		public SmackerAudioTrack[] AudioTracks { get; } = new SmackerAudioTrack[7];
		public byte[] Palette { get; } = new byte[768];
		/// <summary>
		/// Width rounded up to a multiple of 4. Video holds whole 4x4 blocks, so columns past Width
		/// and rows past Height are padding.
		/// </summary>
		public int VideoStride { get; private set; }
		public ReadOnlySpan<byte> Video => video;

		Stream stream;      // Disk mode only
		byte[] head;        // the header, tables and trees; the whole file in Memory mode
		long[] offsets;     // where each frame starts, and where the last one ends
		/// <summary>
		/// types is where the one-byte-per-frame type table starts in head; next is the index of
		/// the frame that Next decodes.
		/// </summary>
		int types, next;
		bool smk4;
		byte mask;
		byte[] video;
		/// <summary>
		/// Each frame's decode clears these, so a track that is absent from the current frame or
		/// disabled reads as empty.
		/// </summary>
		readonly Memory<byte>[] audio = new Memory<byte>[7];
		readonly Huff16 mmap = new Huff16(), mclr = new Huff16(), full = new Huff16(), type = new Huff16();

		static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(at));

		static bool Fail(string message) {
			Log?.Invoke("libsmacker: " + message);
			return false;
		}

		/// <summary>
		/// Logs the error, closes the file and returns null if the signature or sizes are bad or an
		/// IOException occurs; other exceptions reach the caller.
		/// </summary>
		public static SmackerFile Open(string path, SmackerMode mode) {
			var file = new SmackerFile();
			try {
				file.stream = System.IO.File.OpenRead(path);
				if (file.Load(mode == SmackerMode.Memory)) return file;
			} catch (IOException e) {
				Fail(e.Message);
			}
			file.Dispose();
			return null;
		}

		/// <summary>
		/// Moves the stream position, and gives an empty array when fewer bytes come back than were
		/// asked for, which callers treat as too short.
		/// </summary>
		byte[] Read(long at, long size) {
			var bytes = new byte[size];
			stream.Position = at;
			return stream.Read(bytes, 0, bytes.Length) == size ? bytes : Array.Empty<byte>();
		}

		bool Load(bool memory) {
			var h = head = Read(0, memory ? stream.Length : Math.Min(stream.Length, 104));
			var signature = h.Length < 104 ? "" : Encoding.ASCII.GetString(h, 0, 4);
			if (signature != "SMK2" && signature != "SMK4") return Fail("invalid SMK signature");
			smk4 = signature == "SMK4";
			Width = (int)U32(h, 4);
			Height = (int)U32(h, 8);
			FrameCount = (int)U32(h, 12);
			var time = (int)U32(h, 16);
			// A positive value is milliseconds per frame and a negative one is units of 10 µs; 0
			// gives 100 ms. For example, 100 gives 100_000 µs and -5000 gives 50_000 µs.
			MicrosecondsPerFrame = time > 0 ? time * 1000 : time < 0 ? -time * 10 : 100_000;
			var flags = U32(h, 20);
			YScale = (flags & 4) != 0 ? SmackerYScale.Double : (flags & 2) != 0 ? SmackerYScale.Interlace : SmackerYScale.None;
			for (var i = 0; i < 7; i++) AudioTracks[i] = new SmackerAudioTrack(U32(h, 72 + i * 4));
			// Adding 3 to each side keeps the block-padded Video size within int.
			if (Width < 1 || Height < 1 || FrameCount < 1 || (Width + 3L) * (Height + 3L) > int.MaxValue)
				return Fail("illegal size");

			// The ring frame has its entries in both tables.
			var count = FrameCount + (flags & 1);
			// The header is followed by 4 size bytes and 1 type byte per entry, then the tree
			// bits. With 6 frames and no ring frame, frames start at 134 plus the tree size.
			var end = 104 + count * 5 + U32(h, 52);
			if (end > stream.Length) return Fail("file too short");
			types = (int)(104 + count * 4);
			if (!memory) h = head = Read(0, end);
			offsets = new long[FrameCount + 1];
			offsets[0] = end;
			// The low two bits of each size entry are masked off, so entries 0x105 then 0x200 put
			// frames at end, end+0x104 and end+0x304.
			for (var i = 0; i < FrameCount; i++) offsets[i + 1] = offsets[i] + (U32(h, 104 + i * 4) & ~3u);
			if (offsets[FrameCount] > stream.Length) return Fail("file too short");

			// All four trees are read in turn from one bit stream that starts right after the type
			// table.
			var bs = new BitStream(h.AsSpan(types + (int)count, (int)U32(h, 52)));
			if (!mmap.Build(ref bs, U32(h, 56)) || !mclr.Build(ref bs, U32(h, 60))
				|| !full.Build(ref bs, U32(h, 64)) || !type.Build(ref bs, U32(h, 68)))
				return Fail("failed to build video trees");

			VideoStride = (Width + 3) & ~3;
			video = new byte[VideoStride * ((Height + 3) & ~3)];
			// A null stream marks Memory mode from here on, for Decode and Dispose.
			if (memory) { stream.Dispose(); stream = null; }
			return true;
		}

		/// <summary>Bit 7 decodes the video, bits 0 to 6 the audio tracks.</summary>
		public void EnableAll(byte mask) => this.mask = mask;

		/// <summary>
		/// Returns this frame's bytes for the track. Raw tracks get their chunk as stored, and Bink
		/// tracks stay empty.
		/// </summary>
		public ReadOnlySpan<byte> GetAudio(int track) => audio[track].Span;

		public SmackerResult First() {
			// Frame 0 is decoded from a blank frame, as it was the first time.
			next = 0;
			// Clearing the palette makes frame 0's copy entries read black, as on the first pass.
			Array.Clear(video, 0, video.Length);
			Array.Clear(Palette, 0, Palette.Length);
			return Next();
		}

		/// <summary>
		/// With 3 frames, First returns More, and the next calls return More, Last, then Done. A
		/// failed frame still advances next.
		/// </summary>
		public SmackerResult Next() {
			if (next >= FrameCount) return SmackerResult.Done;
			if (!Decode(next++)) return SmackerResult.Error;
			return next == FrameCount ? SmackerResult.Last : SmackerResult.More;
		}

		/// <summary>
		/// A frame holds an optional palette chunk whose first byte times 4 is its whole length,
		/// then one chunk for each audio flag, each led by its own 4-byte length, then video data
		/// to the end. Chunks are measured even when disabled, so later chunks are still found.
		/// </summary>
		bool Decode(int i) {
			var size = (int)(offsets[i + 1] - offsets[i]);
			var data = stream == null ? head.AsMemory((int)offsets[i], size) : Read(offsets[i], size);
			if (data.Length < size) return Fail($"failed to read frame {i}");
			var f = data.Span;
			var at = 0;
			var flags = head[types + i];
			Array.Clear(audio, 0, 7);
			if ((flags & 1) != 0) {
				at = f.Length > 0 ? f[0] * 4 : 0;
				if (at == 0 || at > f.Length) return Fail($"bad palette chunk size in frame {i}");
				if ((mask & 0x80) != 0 && !DecodePalette(f.Slice(1, at - 1))) return false;
			}
			for (var k = 0; k < 7; k++) {
				// Flag bit k+1 marks track k's chunk.
				if ((flags & (2 << k)) == 0) continue;
				size = at + 4 <= f.Length ? (int)U32(f, at) : 0;
				if (size < 4 || size > f.Length - at) return Fail($"bad audio chunk size in frame {i}");
				if ((mask & (1 << k)) != 0 && !DecodeAudio(k, data.Slice(at + 4, size - 4))) return false;
				at += size;
			}
			return (mask & 0x80) == 0 || DecodeVideo(f.Slice(at));
		}

		/// <summary>
		/// Byte b of 0x80 or more skips b-0x7F colours, leaving them unchanged. A byte from 0x40 to
		/// 0x7F copies (b&amp;0x3F)+1 colours of the previous palette, from the index in the next
		/// byte. A lower byte is red, followed by green and blue. For example, 0x41 0x10 copies old
		/// colours 16 and 17. The copy is read from old because earlier entries may already have
		/// overwritten Palette. Running out of bytes before colour 256 fails.
		/// </summary>
		bool DecodePalette(ReadOnlySpan<byte> s) {
			Span<byte> old = stackalloc byte[768];
			Palette.CopyTo(old);
			for (int c = 0, at = 0; c < 256;) {
				int b = at < s.Length ? s[at++] : -1, n = (b & 0x3F) + 1;
				if (b >= 0x80) {
					c += b - 0x7F;
				} else if (b >= 0x40 && at < s.Length && c + n <= 256 && s[at] + n <= 256) {
					old.Slice(s[at++] * 3, n * 3).CopyTo(Palette.AsSpan(c * 3));
					c += n;
				} else if (b >= 0 && b < 0x40 && at + 2 <= s.Length) {
					// 6-bit levels are stretched to 8 bits.
					for (var j = 0; j < 3; j++) {
						var v = j == 0 ? b : s[at++] & 0x3F;
						// 63 becomes 255, 32 becomes 130, and 0 stays 0.
						Palette[c * 3 + j] = (byte)(v << 2 | v >> 4);
					}
					c++;
				} else {
					return Fail("bad palette chunk");
				}
			}
			return true;
		}

		/// <summary>
		/// Raw chunks are kept as they are, and Bink chunks are accepted without decoding. A DPCM
		/// chunk holds a 4-byte decoded size, then bits: a must-be-1 flag, a stereo bit, a 16-bit
		/// bit, the Huff8 trees, the first sample of each channel, and then coded differences.
		/// </summary>
		bool DecodeAudio(int k, Memory<byte> data) {
			var track = AudioTracks[k];
			if (track.Compression == SmackerAudioCompression.Raw) audio[k] = data;
			if (track.Compression != SmackerAudioCompression.Dpcm) return true;
			var s = data.Span;
			var size = s.Length >= 4 ? U32(s, 0) : uint.MaxValue;
			// The header gives each track's largest decoded size.
			if (size > U32(head, 24 + k * 4)) return Fail($"bad DPCM size in track {k}");
			var bs = new BitStream(s.Slice(4));
			// If the flag bit is 0, or there are no bits, the track is left empty and the frame
			// still succeeds.
			if (bs.Read1() != 1) return true;
			int channels = bs.Read1() + 1, bytes = bs.Read1() + 1;
			// One tree per byte of each channel's sample: left low, left high, right low, right high.
			var trees = new Huff8[channels * bytes];
			for (var j = 0; j < trees.Length; j++)
				if (!(trees[j] = new Huff8()).Build(ref bs)) return Fail($"failed to build DPCM tree in track {k}");
			var prev = new int[2];
			// Channels are read from the last one down, and a 16-bit value's high byte comes
			// first: stereo 16-bit reads right high, right low, left high, left low.
			for (var c = channels - 1; c >= 0; c--)
				prev[c] = bytes == 2 ? bs.Read8() << 8 | bs.Read8() : bs.Read8();
			// Valid values are never negative, so once any read's -1 is ORed in, err stays
			// negative until the check after the loop.
			var err = prev[0] | prev[1];
			var buf = new byte[size];
			var o = 0;
			// Samples are interleaved. The loop writes only whole samples, so for a 16-bit track a
			// size of 7 stops at 6 bytes.
			for (var n = 0; o + bytes <= size; n++) {
				var c = n % channels;
				// The first sample of each channel is given as it is, the others as differences.
				if (n >= channels) {
					var d = trees[c * bytes].Lookup(ref bs);
					if (bytes == 2) d |= trees[c * bytes + 1].Lookup(ref bs) << 8;
					err |= d;
					// The sum wraps, so with 8-bit samples a previous value of 250 plus a
					// difference of 10 gives 4.
					prev[c] = (prev[c] + d) & (bytes == 2 ? 0xFFFF : 0xFF);
				}
				buf[o++] = (byte)prev[c];
				if (bytes == 2) buf[o++] = (byte)(prev[c] >> 8);
			}
			if (err < 0) return Fail($"DPCM data ran out of bits in track {k}");
			audio[k] = buf.AsMemory(0, o);
			return true;
		}

		/// <summary>
		/// Blocks go left to right and top to bottom. Each type value holds a kind in bits 0–1, a
		/// run code in bits 2–7 and, for kind 3, a fill colour above them. Run codes 0–58 mean 1–59
		/// blocks, and codes 59–63 mean 128 up to 2048. Kind 2 leaves a block as it was in the
		/// previous frame, and a run stops at the last block.
		/// </summary>
		bool DecodeVideo(ReadOnlySpan<byte> s) {
			var bs = new BitStream(s);
			mmap.ResetCache(); mclr.ResetCache(); full.ResetCache(); type.ResetCache();
			int stride = VideoStride, across = stride / 4, blocks = across * ((Height + 3) / 4);
			for (var b = 0; b < blocks;) {
				var v = type.Lookup(ref bs);
				if (v < 0) return Fail("video data ran out of bits");
				int kind = v & 3, r = (v >> 2) & 63, run = r < 59 ? r + 1 : 128 << (r - 59), err = 0;
				// SMK4 full runs are double (1), half (2) or plain (0).
				var mode = kind == 1 && smk4 ? (bs.Read1() == 1 ? 1 : bs.Read1() == 1 ? 2 : 0) : 0;
				for (; run > 0 && b < blocks; run--, b++) {
					// With stride 12 (3 blocks across), block 4 starts at 1*4*12 + 1*4 = 52.
					var o = b / across * 4 * stride + b % across * 4;
					if (kind == 0) {
						// Bit k of map picks pixel k in row-major order: 0 takes the low byte of
						// colors and 1 takes the high byte.
						int colors = mclr.Lookup(ref bs), map = mmap.Lookup(ref bs);
						err |= colors | map;
						for (var k = 0; k < 16; k++)
							video[o + (k >> 2) * stride + (k & 3)] = (byte)((map >> k & 1) != 0 ? colors >> 8 : colors);
					} else if (kind == 1 && mode == 1) {
						// Each lookup fills two 2x2 squares, the low byte on the left and the high
						// byte on the right.
						for (var y = 0; y < 4; y += 2) {
							var p = full.Lookup(ref bs);
							err |= p;
							Fill(o + y * stride, 2, p);
							Fill(o + y * stride + 2, 2, p >> 8);
						}
					} else if (kind == 1) {
						// Half blocks give both rows of a pair the same pixels.
						var rows = mode == 2 ? 2 : 1;
						for (var y = 0; y < 4; y += rows) {
							// The right pair is looked up first, and each value gives two pixels
							// with the low byte on the left.
							int right = full.Lookup(ref bs), left = full.Lookup(ref bs);
							err |= right | left;
							for (var q = o + y * stride; q < o + (y + rows) * stride; q += stride) {
								video[q] = (byte)left; video[q + 1] = (byte)(left >> 8);
								video[q + 2] = (byte)right; video[q + 3] = (byte)(right >> 8);
							}
						}
					} else if (kind == 3) {
						Fill(o, 4, v >> 8);
					}
					if (err < 0) return Fail("video data ran out of bits");
				}
			}
			return true;
		}

		void Fill(int at, int size, int color) {
			for (var y = 0; y < size; y++)
				for (var x = 0; x < size; x++) video[at + y * VideoStride + x] = (byte)color;
		}

		public void Dispose() => stream?.Dispose();
	}
}
