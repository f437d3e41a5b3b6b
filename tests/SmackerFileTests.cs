/*
 * Checks SmackerFile against fixture files. It checks the header fields and each present track's
 * description, then each frame's palette and visible pixels against a .video dump, then one
 * track's PCM joined over all frames. Each .video frame is 768 palette bytes followed by
 * Width*Height indices with no row padding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Smacker;
using Xunit;

// SmackerFile.Log is static, so tests that set it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SmackerFileTests {
	public static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "fixtures", name);

	/// <summary>
	/// The last argument lists only tracks whose Exists is set, as
	/// index:Compression/Rate/Channels/BitDepth.
	/// </summary>
	[Theory]
	[InlineData("a", 32, 16, 6, 100_000, SmackerYScale.None, "0:Dpcm/8000/1/8 1:Raw/8000/1/16")]
	[InlineData("b", 16, 8, 4, 50_000, SmackerYScale.Double, "0:Bink/22050/2/16 1:Dpcm/11025/2/16")]
	[InlineData("c", 10, 6, 3, 100_000, SmackerYScale.Interlace, "0:Dpcm/0/1/8")]
	public void HeaderIsRead(string name, int width, int height, int frames, int micros, SmackerYScale scale, string tracks) {
		using var file = SmackerFile.Open(Fixture(name + ".smk"), SmackerMode.Memory);
		Assert.Equal((width, height, frames, micros, scale), (file.Width, file.Height, file.FrameCount, file.MicrosecondsPerFrame, file.YScale));
		Assert.Equal(tracks, string.Join(" ", file.AudioTracks.Select((t, i) => (t, i)).Where(x => x.t.Exists)
			.Select(x => $"{x.i}:{x.t.Compression}/{x.t.Rate}/{x.t.Channels}/{x.t.BitDepth}")));
	}

	[Theory]
	[InlineData("a", SmackerMode.Memory)]
	[InlineData("a", SmackerMode.Disk)]
	[InlineData("b", SmackerMode.Memory)]
	[InlineData("c", SmackerMode.Memory)]
	public void EveryFrameMatches(string name, SmackerMode mode) {
		var expected = File.ReadAllBytes(Fixture(name + ".video"));
		using var file = SmackerFile.Open(Fixture(name + ".smk"), mode);
		// Setting bit 7 alone decodes palette and video, with no audio.
		file.EnableAll(128);
		var size = 768 + file.Width * file.Height;
		Assert.Equal(file.FrameCount * size, expected.Length);
		for (var i = 0; i < file.FrameCount; i++) {
			var result = i == 0 ? file.First() : file.Next();
			Assert.Equal(i == file.FrameCount - 1 ? SmackerResult.Last : SmackerResult.More, result);
			var frame = expected.AsSpan(i * size, size);
			Assert.True(frame.Slice(0, 768).SequenceEqual(file.Palette), $"palette of frame {i}");
			for (var y = 0; y < file.Height; y++)
				Assert.True(frame.Slice(768 + y * file.Width, file.Width).SequenceEqual(file.Video.Slice(y * file.VideoStride, file.Width)), $"frame {i} row {y}");
		}
		// After Last, one more Next must give Done.
		Assert.Equal(SmackerResult.Done, file.Next());
	}

	[Theory]
	[InlineData("a", 0, 1)]
	[InlineData("a", 1, 0)]
	[InlineData("b", 1, 0)]
	public void AudioMatchesOnlyForEnabledTrack(string name, int track, int other) {
		using var file = SmackerFile.Open(Fixture(name + ".smk"), SmackerMode.Memory);
		// Only one track's bit is set, so the other track must read empty on every frame.
		file.EnableAll((byte)(1 << track));
		var pcm = new List<byte>();
		for (var result = file.First(); result != SmackerResult.Done; result = file.Next()) {
			Assert.NotEqual(SmackerResult.Error, result);
			pcm.AddRange(file.GetAudio(track).ToArray());
			Assert.True(file.GetAudio(other).IsEmpty);
		}
		Assert.Equal(File.ReadAllBytes(Fixture($"{name}.t{track}.pcm")), pcm.ToArray());
	}
}
