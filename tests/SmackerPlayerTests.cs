/*
 * Checks SmackerPlayer against the same fixtures. The tests expect loading to show frame 0 and
 * turn the first playable track into a float clip, a non-SMK file to be logged and refused, and
 * Tick to move frames by elapsed time or by the playing source's position. They also expect a full
 * 256-colour palette to replace the file's own, and Dispose to release the texture, clip and
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Smacker;
using UnityEngine;
using Xunit;
using static SmackerFileTests;

public class SmackerPlayerTests {
	/// <summary>
	/// For Double and Interlace, each file row fills two texture rows, and Interlace rows with an
	/// odd y are black. Texture rows run bottom-up, so a file 8 rows high with Double gives 16
	/// texture rows, and texture row 5 uses file row 2.
	/// </summary>
	static void AssertShows(SmackerPlayer player, string name, int frame) {
		var file = player.File;
		var size = 768 + file.Width * file.Height;
		var video = File.ReadAllBytes(Fixture(name + ".video")).AsSpan(frame * size, size);
		var scale = file.YScale == SmackerYScale.None ? 1 : 2;
		var texture = player.Texture;
		Assert.Equal((frame, file.Width, file.Height * scale), (player.Frame, texture.width, texture.height));
		var pixels = texture.GetPixelData<Color32>(0);
		for (var y = 0; y < texture.height; y++)
			for (var x = 0; x < file.Width; x++) {
				var i = video[768 + y / scale * file.Width + x] * 3;
				var want = file.YScale == SmackerYScale.Interlace && y % 2 == 1 ? new Color32(0, 0, 0, 255) : new Color32(video[i], video[i + 1], video[i + 2], 255);
				Assert.Equal(want, pixels[(texture.height - 1 - y) * file.Width + x]);
			}
	}

	[Theory]
	[InlineData("a", 0)]
	[InlineData("b", 1)]
	[InlineData("c", -1)]
	public void LoadShowsFrameZeroAndFirstPlayableTrack(string name, int track) {
		using var player = new SmackerPlayer(Fixture(name + ".smk"));
		AssertShows(player, name, 0);
		if (track < 0) { Assert.Null(player.Audio); return; }
		var info = player.File.AudioTracks[track];
		var pcm = File.ReadAllBytes(Fixture($"{name}.t{track}.pcm"));
		var want = new float[pcm.Length * 8 / info.BitDepth];
		for (var i = 0; i < want.Length; i++)
			want[i] = info.BitDepth == 8 ? (pcm[i] - 128) / 128f : BitConverter.ToInt16(pcm, i * 2) / 32768f;
		var clip = player.Audio;
		Assert.Equal((want.Length / info.Channels, info.Rate), (clip.samples, clip.frequency));
		var got = new float[want.Length];
		clip.GetData(got, 0);
		Assert.Equal(want, got);
		using var silent = new SmackerPlayer(Fixture(name + ".smk"), loadAudio: false);
		Assert.Null(silent.Audio);
	}

	[Fact]
	public void FileThatIsNotSmkIsRefusedWithLog() {
		var log = new List<string>();
		SmackerFile.Log = log.Add;
		try {
			Assert.Null(SmackerFile.Open(Fixture("a.t0.pcm"), SmackerMode.Memory));
			// Both the file's Open and the player's load are expected to log the signature message
			// once each.
			Assert.Throws<ArgumentNullException>(() => new SmackerPlayer(Fixture("a.t0.pcm")));
			Assert.Equal(new[] { "libsmacker: invalid SMK signature", "libsmacker: invalid SMK signature" }, log);
		} finally {
			SmackerFile.Log = null;
		}
	}

	[Fact]
	public void TickShowsTheFrameOfTheTime() {
		using var player = new SmackerPlayer(Fixture("a.smk"));
		player.Tick(0.25f);
		AssertShows(player, "a", 2);
		player.Tick(0.3f);
		Assert.False(player.IsFinished);
		player.Tick(0.1f);
		AssertShows(player, "a", 5);
		Assert.True(player.IsFinished);
		player.Restart();
		AssertShows(player, "a", 0);

		player.Loop = true;
		player.Tick(0.25f);
		player.Tick(0.8f);
		AssertShows(player, "a", 4);
		player.Tick(1.45f);
		AssertShows(player, "a", 1);

		// A palette replaces the file's own only when it has all 256 colours.
		player.Palette = new Color32[255];
		player.Redraw();
		AssertShows(player, "a", 1);
		var palette = new Color32[256];
		for (var i = 0; i < 256; i++) palette[i] = new Color32((byte)i, 1, 2, 3);
		player.Palette = palette;
		player.Redraw();
		// Frame 1 starts at 768 + 32*16 = 1280 bytes, so this is its first index; texture row 15
		// is the top row.
		var index = File.ReadAllBytes(Fixture("a.video"))[1280 + 768];
		Assert.Equal(palette[index], player.Texture.GetPixelData<Color32>(0)[15 * 32]);
	}

	[Fact]
	public void TickFollowsThePlayingAudio() {
		using var player = new SmackerPlayer(Fixture("a.smk"), loop: true);
		var source = new AudioSource();
		player.PlayAudio(source);
		Assert.True(source.clip == player.Audio && source.loop && source.isPlaying);
		source.timeSamples = 2800;
		player.Tick(0.9f);
		AssertShows(player, "a", 3);
		source.Stop();
		player.Tick(0.1f);
		AssertShows(player, "a", 4);
		source.clip = AudioClip.Create("other", 8000, 1, 8000, false);
		source.Play();
		player.Tick(0.1f);
		AssertShows(player, "a", 5);
	}

	[Fact]
	public void DisposeReleasesEverything() {
		// Disk mode keeps the stream open, so Next after Dispose throws from the closed stream; a
		// second Dispose must not throw.
		var player = new SmackerPlayer(SmackerFile.Open(Fixture("a.smk"), SmackerMode.Disk));
		var source = new AudioSource();
		player.PlayAudio(source);
		var (texture, clip) = (player.Texture, player.Audio);
		player.Dispose();
		Assert.False(source.isPlaying);
		Assert.True(source.clip == null && texture == null && clip == null);
		Assert.Throws<ObjectDisposedException>(() => player.File.Next());
		player.Dispose();
	}
}
