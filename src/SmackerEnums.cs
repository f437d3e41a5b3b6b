/*
 * Enumerations for Smacker audio compression, loading mode, decode results and vertical scaling.
 */
namespace Smacker {
	public enum SmackerAudioCompression {
		Raw = 0,
		Dpcm = 1,
		Bink = 2,
	}

	public enum SmackerMode {
		Disk = 0,
		Memory = 1,
	}

	public enum SmackerResult {
		Error = -1,
		Done = 0,
		More = 1,
		Last = 2,
	}

	/// <summary>
	/// Any value other than None makes the player's texture twice the frame height.
	/// </summary>
	public enum SmackerYScale {
		None = 0,
		Interlace = 1,
		Double = 2,
	}
}
