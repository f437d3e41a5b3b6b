using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Smacker {
	/// <summary>
	/// Plays an SMK cutscene on a texture, with audio from its first playable
	/// track. The video is decoded frame by frame as it plays, while the audio
	/// is decoded once up front.
	/// </summary>
	public sealed class SmackerPlayer : IDisposable {
		public SmackerFile File { get; }
		public Texture2D Texture { get; private set; }
		public AudioClip Audio { get; private set; }
		public bool Loop { get; set; }
		public bool IsFinished { get; private set; }
		/// <summary>The frame currently on screen, counted from 0.</summary>
		public int Frame => (int)(played % File.FrameCount);
		public double Time => clock;
		public double FrameSeconds => frameSeconds;
		public double Duration => frameSeconds * File.FrameCount;
		/// <summary>
		/// Colours used instead of the file's own palette when set.
		/// </summary>
		public Color32[] Palette { get; set; }

		readonly double frameSeconds;
		AudioSource audioSource;
		double clock;
		long played;       // frames shown so far, so a restart also restarts the audio
		bool disposed;

		static SmackerPlayer() {
			// The ??= keeps any logger that was set before this class first ran.
			SmackerFile.Log ??= UnityEngine.Debug.LogWarning;
		}

		public SmackerPlayer(string path, bool loop = false, bool loadAudio = true)
			: this(SmackerFile.Open(path, SmackerMode.Memory), loop, loadAudio, Path.GetFileName(path)) {}

		public SmackerPlayer(SmackerFile file, bool loop = false, bool loadAudio = true, string name = "Smacker") {
			File = file ?? throw new ArgumentNullException(nameof(file));
			Loop = loop;
			// For example, 66667 µs per frame gives about 0.0667 s, or roughly 15 fps.
			frameSeconds = file.MicrosecondsPerFrame / 1_000_000.0;
			try {
				if (loadAudio) Audio = DecodeAudio(name);
				// DecodeAudio ends by calling EnableAll(0), so this call must come after it.
				file.EnableAll(128);

				// Interlaced and doubled frames are drawn over two rows each,
				// so the texture must be twice as tall for them.
				var heightScale = file.YScale == SmackerYScale.None ? 1 : 2;
				var texture = new Texture2D(file.Width, file.Height * heightScale, TextureFormat.RGBA32, false);
				texture.name = name;
				texture.filterMode = FilterMode.Point;
				texture.wrapMode = TextureWrapMode.Clamp;
				Texture = texture;

				// Audio decoding has run through the frames, so the file is rewound to show frame
				// 0.
				file.First();
				Upload();
			} catch {
				// The player owns the file, so a failed constructor disposes it as well.
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Starts the audio, which then also drives Tick's timing so the two
		/// stay together no matter how frame times vary.
		/// </summary>
		public void PlayAudio(AudioSource source) {
			if (source == null || Audio == null) return;
			audioSource = source;
			source.clip = Audio;
			source.loop = Loop;
			source.timeSamples = 0;
			source.Play();
		}

		public void Restart() {
			if (disposed) return;
			clock = 0;
			played = 0;
			IsFinished = false;
			File.First();
			Upload();
			if (FollowingAudio) { audioSource.timeSamples = 0; audioSource.Play(); }
		}

		/// <summary>
		/// Redraws the current frame.
		/// </summary>
		public void Redraw() { if (!disposed) Upload(); }

		/// <summary>
		/// If the source was given another clip, timing falls back to deltaTime.
		/// </summary>
		bool FollowingAudio => audioSource != null && audioSource.clip == Audio && Audio != null;

		public void Tick(float deltaTime) {
			if (disposed || IsFinished) return;
			// Paused or ended audio no longer sets the time, so the clock advances by deltaTime
			// instead.
			if (FollowingAudio && audioSource.isPlaying)
				clock = audioSource.timeSamples / (double)Audio.frequency;
			else
				clock += deltaTime;

			var count = File.FrameCount;
			var target = (long)(clock / frameSeconds);
			// Without looping, the last frame stays on screen. IsFinished is set only once its
			// full frame time has passed.
			if (!Loop && target >= count) {
				target = count - 1;
				IsFinished = clock >= Duration;
			}
			if (target < played) {
				// Frames can only be decoded forwards, so going back starts
				// again from the first frame.
				File.First();
				played = 0;
				if (target == 0) { Upload(); return; }
			}
			if (target == played) return;

			// A long freeze can leave target miles ahead of played; decode up
			// to it no more than once per pass around the file.
			if (target - played > count) {
				File.First();
				played = target - target % count;
			}
			while (played < target) {
				// When the end is reached while looping, decoding wraps back to the first frame.
				if (File.Next() == SmackerResult.Done) File.First();
				played++;
			}
			Upload();
		}

		void Upload() {
			// A palette with fewer than 256 colours is ignored.
			if (Palette != null && Palette.Length >= 256) {
				Array.Copy(Palette, lookup, 256);
			} else {
				var palette = File.Palette;
				for (var i = 0; i < 256; i++)
					lookup[i] = new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], 255);
			}

			var pixels = File.Video;
			var texture = Texture.GetPixelData<Color32>(0);
			int width = File.Width, height = File.Height, stride = File.VideoStride;
			int rows = Texture.height;
			var black = new Color32(0, 0, 0, 255);
			for (var row = 0; row < height; row++) {
				var line = pixels.Slice(row * stride, width);
				// Rows are flipped since Unity puts row 0 at the bottom. A
				// doubled frame shows each row twice; an interlaced frame
				// leaves every second output row black.
				switch (File.YScale) {
					case SmackerYScale.None: WriteRow(texture, (rows - 1 - row) * width, line); break;
					case SmackerYScale.Double:
						WriteRow(texture, (rows - 1 - row * 2) * width, line);
						// For doubled and interlaced frames the texture has 2 × height rows, so
						// this index never goes below 0.
						WriteRow(texture, (rows - 2 - row * 2) * width, line);
						break;
					case SmackerYScale.Interlace:
						WriteRow(texture, (rows - 1 - row * 2) * width, line);
						for (var x = 0; x < width; x++)
							texture[(rows - 2 - row * 2) * width + x] = black;
						break;
				}
			}
			Texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
		}

		readonly Color32[] lookup = new Color32[256];

		void WriteRow(NativeArray<Color32> pixels, int start, ReadOnlySpan<byte> src) {
			for (var x = 0; x < src.Length; x++)
				pixels[start + x] = lookup[src[x]];
		}

		AudioClip DecodeAudio(string name) {
			// Take the first usable track: Bink blocks cannot be decoded
			// here, and a malformed track shows up as a zero rate.
			var track = -1;
			var tracks = File.AudioTracks;
			for (var i = 0; i < 7; i++) {
				if (!tracks[i].Exists || tracks[i].Compression == SmackerAudioCompression.Bink) continue;
				if (tracks[i].Rate <= 0) continue;
				track = i;
				break;
			}
			if (track < 0) return null;
			var info = tracks[track];
			File.EnableAll((byte)(1 << track));

			// 16 bit samples are signed, 8 bit samples unsigned.
			var samples = new float[Math.Max(4096, info.Rate * info.Channels * Math.Max(1, File.FrameCount / 15))];
			var written = 0;
			var wide = info.BitDepth == 16;
			for (var i = 0; i < File.FrameCount; i++) {
				if ((i == 0 ? File.First() : File.Next()) == SmackerResult.Done) break;
				var pcm = File.GetAudio(track);
				var needed = written + (wide ? pcm.Length / 2 : pcm.Length);
				if (needed > samples.Length)
					Array.Resize(ref samples, Math.Max(needed, samples.Length * 2));
				if (wide) {
					// An odd trailing byte is dropped.
					for (var j = 0; j + 1 < pcm.Length; j += 2)
						samples[written++] = (short)(pcm[j] | (pcm[j + 1] << 8)) / 32768f;
				} else {
					for (var j = 0; j < pcm.Length; j++)
						samples[written++] = (pcm[j] - 128) / 128f;
				}
			}
			File.EnableAll(0);

			// A partial frame at the end is dropped.
			var frames = written / info.Channels;
			if (frames == 0) return null;
			var clip = AudioClip.Create(name, frames, info.Channels, info.Rate, stream: false);
			// The buffer is trimmed so its length matches the clip exactly.
			if (samples.Length != frames * info.Channels) Array.Resize(ref samples, frames * info.Channels);
			clip.SetData(samples, 0);
			return clip;
		}

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			if (FollowingAudio && audioSource.isPlaying) audioSource.Stop();
			// The clip is cleared only if the source still holds this player's clip.
			if (audioSource != null && audioSource.clip == Audio) audioSource.clip = null;
			audioSource = null;
			DestroyAsset(Texture);
			DestroyAsset(Audio);
			Texture = null;
			Audio = null;
			File.Dispose();
		}

		static void DestroyAsset(UnityEngine.Object asset) {
			if (asset == null) return;
			// Destroy is deferred and meant for play mode, so edit mode needs DestroyImmediate.
			if (Application.isPlaying) UnityEngine.Object.Destroy(asset);
			else UnityEngine.Object.DestroyImmediate(asset);
		}
	}
}
