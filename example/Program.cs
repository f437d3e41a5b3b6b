// Plays an SMK file as a Unity game does, on the engine's stand-in: writes each new frame and the audio.
using System;
using System.IO;
using Smacker;
using UnityEngine;

if (args.Length != 2) {
	Console.WriteLine("usage: example FILE.smk OUTPUT-FOLDER");
	return 1;
}
Directory.CreateDirectory(args[1]);
using var player = new SmackerPlayer(args[0]);
var source = new AudioSource();
player.PlayAudio(source);
var clip = player.Audio;
const float step = 1 / 30f;
var time = 0.0;
WriteFrame();
for (var shown = 0; !player.IsFinished;) {
	// The engine's audio moves on by itself and stops at the clip's end.
	if (source.isPlaying) {
		time += step;
		source.timeSamples = (int)Math.Min(clip.samples, time * clip.frequency);
		if (source.timeSamples == clip.samples) source.Stop();
	}
	player.Tick(step);
	if (player.Frame != shown) {
		shown = player.Frame;
		WriteFrame();
	}
}
if (clip != null) WriteWav();
var file = player.File;
Console.WriteLine($"{file.Width} x {file.Height}, {file.FrameCount} frames of {file.MicrosecondsPerFrame} µs, audio {clip?.frequency ?? 0} Hz, {clip?.channels ?? 0} channels");
return 0;

BinaryWriter Create(string name) => new BinaryWriter(File.Create(Path.Combine(args[1], name)));

// The texture's rows go from the bottom up, so the last one is written first.
void WriteFrame() {
	var texture = player.Texture;
	var pixels = texture.GetPixelData<Color32>(0);
	using var ppm = Create($"frame{player.Frame:D3}.ppm");
	ppm.Write($"P6\n{texture.width} {texture.height}\n255\n".ToCharArray());
	for (var y = texture.height - 1; y >= 0; y--)
		for (var x = 0; x < texture.width; x++) {
			var p = pixels[y * texture.width + x];
			ppm.Write(new[] { p.r, p.g, p.b });
		}
}

void WriteWav() {
	var samples = new float[clip.samples * clip.channels];
	clip.GetData(samples, 0);
	using var wav = Create("audio.wav");
	int channels = clip.channels, rate = clip.frequency, size = samples.Length * 2;
	wav.Write("RIFF".ToCharArray());
	wav.Write(36 + size);
	// The format chunk: 16-bit PCM, with its 16-bit fields paired into ints.
	wav.Write("WAVEfmt ".ToCharArray());
	foreach (var v in new[] { 16, 1 | channels << 16, rate, rate * channels * 2, channels * 2 | 16 << 16 }) wav.Write(v);
	wav.Write("data".ToCharArray());
	wav.Write(size);
	foreach (var s in samples) wav.Write((short)Math.Clamp(s * 32768, -32768, 32767));
}
