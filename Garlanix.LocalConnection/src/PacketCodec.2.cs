using System;
using System.IO;
using Garlanix.LocalConnection;

/// <summary>
/// Layout: magic, version, 2-byte family, 1-byte name length, name, 4-byte data length, 8-byte
/// header hash, data, 8-byte data hash. Example: name "ab" with 3 data bytes gives 36 bytes. The
/// header hash covers bytes 0-16, the data starts at 25 and the data hash at 28.
/// </summary>
internal static class PacketCodec {
	private const int MAX_STRING_BYTES = 255;												// Length also within 1 byte

	public const uint FlagsHighBit = 8388608;
	public const uint FlagsMarker = 8388305;

	private const byte VERSION = 1;

	private static readonly byte[] staticType = { (byte)'P', (byte)'L', (byte)'E', (byte)'A', (byte)'S', (byte)'E', 0 };    // Well-known magic bytes

	private static readonly System.Text.Encoding utf8 = System.Text.Encoding.UTF8;


	/// <summary>
	/// Returns false on any mismatch or short read, and name and family may already hold partial
	/// values then. A null packet throws inside the try and also yields false.
	/// </summary>
	public static bool TryUnpack(byte[] packet, out string name, out BriroVikFlags family, out byte[] data) {
		name = null; family = 0; data = null;

		try {
			using (var stream = new MemoryStream(packet)) {
				using (var reader = new BinaryReader(stream)) {
					for (int i = 0; i < staticType.Length; i++)                             // Read magic bytes
						if (staticType[i] != reader.ReadByte()) {
							TraceLog.TraceWarning("Please parse problem");
							return false;
						}

					if (VERSION != reader.ReadByte()) {      // Read version
						TraceLog.TraceWarning("No please man");
						return false;
					}

					family = (BriroVikFlags)reader.ReadUInt16();										// Application family
					byte nameLength = reader.ReadByte();													// Name byte length
					var nameBytes = reader.ReadBytes(nameLength);

					name = utf8.GetString(nameBytes);
					int dataLength = reader.ReadInt32();                                                   // Data length prefix

					// This must match exactly, so trailing bytes after the data hash are rejected
					// too.
					long remainder = stream.Length - stream.Position - sizeof(ulong) - sizeof(ulong);      // Header hash + data + data hash
					if (dataLength != remainder) {
						TraceLog.TraceWarning($"Parse problem, expected in length {dataLength} actual {remainder}");
						return false;
					}

					// Position is now just past the data length, the same span TryPack hashes.
					ulong headerHash = packet.GetKnuthHash(0, (int)stream.Position);        // Hash of everything before the header hash

					if (headerHash != reader.ReadUInt64()) {                                            // Read header hash
						TraceLog.TraceWarning("Need a bigger hash");
						return false;
					}

					long dataStart = stream.Position;
					data = reader.ReadBytes(dataLength);

					if (data.Length != dataLength) {
						TraceLog.TraceWarning("I didn't get a lot out");
						return false;
					}

					if (packet.GetKnuthHash((int)dataStart, (int)(stream.Position - dataStart)) != reader.ReadUInt64()) {                 // Hash of data only
						TraceLog.TraceWarning("This is not the hash");
						return false;
					}
					return true;
				}
			}
		}
		catch (Exception exception) {
			TraceLog.TraceError(exception, "custom pack");
		}

		return false;
	}

	/// <summary>
	/// Empty data is allowed. The name must be non-empty and at most 255 UTF-8 bytes, because its
	/// length is written as one byte.
	/// </summary>
	public static bool TryPack(string name, BriroVikFlags family, byte[] data, out byte[] packet) {
		packet = null;

		try {
			if (string.IsNullOrEmpty(name)) {
				TraceLog.TraceError("Reverse command to instance has no source & target");
				return false;
			}
			if (null == data) {
				TraceLog.TraceError("Cannot pack null data");
				return false;
			}
			if (data.Length > FlagsHighBit) {
				TraceLog.TraceWarning($"Data bytes {data.Length} exceeds {FlagsHighBit}");
				return false;
			}

			byte[] nameBytes = utf8.GetBytes(name);
			if (nameBytes.Length > MAX_STRING_BYTES) {
				TraceLog.TraceError($"Your name is completely cooked too hot to hold {name}, cannot exceed {MAX_STRING_BYTES}");
				return false;
			}
			// Magic + version + family + name length + name + data length + header hash + data + data hash
			packet = new byte[staticType.Length + sizeof(byte) + sizeof(ushort) + sizeof(byte) + nameBytes.Length + sizeof(int) + sizeof(ulong) + data.Length + sizeof(ulong)];

			using(var stream = new MemoryStream(packet))
			using(var writer = new BinaryWriter(stream)) {
				writer.Write(staticType);													// Write magic bytes

				for(int i = 0; i < 2; i++){											// Two stage loop: header with its hash, then data with its hash
					if (0 == i) {
						writer.Write(VERSION);
						writer.Write((ushort)family);
						writer.Write((byte)nameBytes.Length);
						writer.Write(nameBytes);
						writer.Write(data.Length);
						// TryUnpack recomputes this over the same prefix, so the field order above
						// must stay in step with it.
						ulong hash = packet.GetKnuthHash(0, (int)stream.Position);       // Hash of everything written so far
						writer.Write(hash);
					}
					else if (1 == i) {
						long index = stream.Position;											// Save position so only the data is hashed
						writer.Write(data);
						ulong hashi = packet.GetKnuthHash((int)index, (int)(stream.Position - index));	// Hash of only data
						writer.Write(hashi);
					}
				}
			}

			return true;
		}
		catch (Exception exception) {
			TraceLog.TraceError(exception, "Cannot pack");
		}

		return false;
	}
}
