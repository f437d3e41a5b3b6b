// Stand-in for the Unity engine, which is not rebuilt here: only the members that src/ and the example call.
using System;
using Unity.Collections;

namespace Unity.Collections {
	public struct NativeArray<T> where T : struct {
		readonly T[] items;
		public NativeArray(T[] items) => this.items = items;
		public T this[int index] { get => items[index]; set => items[index] = value; }
	}
}

namespace UnityEngine {
	public enum TextureFormat { RGBA32 }
	public enum FilterMode { Point }
	public enum TextureWrapMode { Clamp }

	public struct Color32 {
		public byte r, g, b, a;
		public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public static class Debug {
		public static void LogWarning(object message) => Console.Error.WriteLine(message);
	}

	public static class Application {
		public static bool isPlaying => true;
	}

	/// <summary>As in the engine, a destroyed object compares equal to null.</summary>
	public class Object {
		bool destroyed;
		public string name { get; set; }
		public static void Destroy(Object obj) => obj.destroyed = true;
		public static void DestroyImmediate(Object obj) => obj.destroyed = true;
		static bool Dead(Object obj) => obj is null || obj.destroyed;
		public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
		public static bool operator !=(Object x, Object y) => !(x == y);
		public override bool Equals(object other) => other is Object obj && this == obj;
		public override int GetHashCode() => base.GetHashCode();
	}

	public sealed class Texture2D : Object {
		readonly Color32[] pixels;
		public int width { get; }
		public int height { get; }
		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		// Only RGBA32, read as Color32.
		public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>((T[])(object)pixels);
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {}
	}

	public sealed class AudioClip : Object {
		float[] data;
		public int frequency { get; private set; }
		public int samples { get; private set; }
		public int channels { get; private set; }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new AudioClip { name = name, frequency = frequency, samples = lengthSamples, channels = channels, data = new float[lengthSamples * channels] };

		public bool GetData(float[] data, int offsetSamples) {
			Array.Copy(this.data, offsetSamples, data, 0, data.Length);
			return true;
		}

		public bool SetData(float[] data, int offsetSamples) {
			Array.Copy(data, 0, this.data, offsetSamples, data.Length);
			return true;
		}
	}

	/// <summary>
	/// Here timeSamples and isPlaying change only when they are set or when Play or Stop is called;
	/// in Unity a playing source advances timeSamples itself and stops at the clip's end unless
	/// looping.
	/// </summary>
	public sealed class AudioSource {
		public AudioClip clip { get; set; }
		public bool loop { get; set; }
		public int timeSamples { get; set; }
		public bool isPlaying { get; private set; }
		public void Play() => isPlaying = true;
		public void Stop() => isPlaying = false;
	}
}
