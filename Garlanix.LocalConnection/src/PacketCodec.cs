/// <summary>
/// Builds and parses the framed message used on the connection. TryPack writes a marker prefix, a
/// version byte, the flags as two bytes, a length-prefixed UTF-8 name, the content length, a hash
/// of everything so far, the content, and a hash of the content. TryUnpack reads the same layout
/// back and checks each part, rejecting the frame at the first mismatch. Both hash the same byte
/// ranges with GetKnuthHash, so the layout in the two methods must change together. Neither throws:
/// failures are traced and reported as false.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
internal static class PacketCodec
{
    #region constants

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters, and keeps the name length within the single
    /// byte written for it.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotUseUnderscore", Justification = "Name follows OS API")]
    private const int MAX_STRING_UTF8_LENGTH = 32;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotUseUnderscore", Justification = "Name follows OS API")]
    private const int MAX_BINARY_LENGTH = 255;

    public const uint FlagsLimit = 8388608u;

    public const uint MaxContentLength = global::Garlanix.LocalConnection.BriroVik.MaxMessageSize;

    private const byte s_version = 1;

    #endregion constants

    #region fields

    /// <summary>
    /// Marker bytes that TryPack writes first and TryUnpack compares byte by byte.
    /// </summary>
    private static readonly byte[] s_prefix = { (byte)'P', (byte)'L', (byte)'E', (byte)'A', (byte)'S', (byte)'E', 0 };

    /// <summary>
    /// Both directions use the same encoding, so the byte count checked in TryPack is the count
    /// TryUnpack reads.
    /// </summary>
    private static readonly global::System.Text.Encoding s_encoding = global::System.Text.Encoding.UTF8;

    #endregion fields

    #region classes

    #region public

    /// <summary>
    /// Returns the name, flags and content of one complete frame. On false, the out values may
    /// still hold whatever was read before the failing check (for example, outFlags is already set
    /// when the length check fails), so callers should ignore them. Any read past the end of data
    /// throws and is caught, giving false.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1054:URI-like parameters should not be strings", Justification = "<Pending>")]
    public static bool TryUnpack(byte[] data, out string outName, out global::Garlanix.LocalConnection.BriroVikFlags outFlags, out byte[] outContent)
    {
        outName = null;
        outFlags = global::Garlanix.LocalConnection.BriroVikFlags.None;
        outContent = null;

        try
        {
            using (global::System.IO.MemoryStream msInput = new global::System.IO.MemoryStream(data))
            using (global::System.IO.BinaryReader readerInput = new global::System.IO.BinaryReader(msInput))
            {
                // Validate prefix.
                for (int i = 0; i < s_prefix.Length; ++i)
                {
                    // A mismatch anywhere in the marker rejects the frame before anything else is
                    // read.
                    if (s_prefix[i] != readerInput.ReadByte())
                    {
                        TraceLogger.TraceWarning("BriroVik WARNING TryUnpack: unexpected content");
                        return false;
                    }
                }

                // Validate version.
                if (s_version != readerInput.ReadByte())
                {
                    TraceLogger.TraceWarning("BriroVik WARNING TryUnpack: unknown version");
                    return false;
                }

                // Read as two bytes, matching the ushort that TryPack writes.
                outFlags = (global::Garlanix.LocalConnection.BriroVikFlags)readerInput.ReadUInt16();

                // Read name length.
                byte nameLength = readerInput.ReadByte();

                // A zero length byte gives an empty name, though TryPack never writes one because
                // it refuses empty names.
                if (0 == nameLength)
                {
                    outName = string.Empty;
                }
                else
                {
                    // At the end of data, ReadBytes can return fewer bytes than asked; the
                    // following ReadInt32 then throws, and the catch returns false.
                    byte[] nameBytes = readerInput.ReadBytes(nameLength);

                    outName = s_encoding.GetString(nameBytes);
                }

                int length = readerInput.ReadInt32();
                // After the length field, the rest must be exactly the content plus two 8-byte
                // hashes, so both surplus and missing trailing bytes reject the frame. For
                // example, 27 bytes left gives an expected length of 27 - 8 - 8 = 11.
                long expectedLength = msInput.Length - msInput.Position - sizeof(ulong) - sizeof(ulong); // header hash + body hash
                if (length != expectedLength)
                {
                    TraceLogger.TraceWarning($"BriroVik WARNING TryUnpack: unexpected length {length} != {expectedLength}");
                    return false;
                }
                // The header hash covers every byte from offset 0 to the end of the length field,
                // which is the same range TryPack hashed.
                ulong knuthHash = data.GetKnuthHash(offset: 0, count: (int)msInput.Position);
                if (knuthHash != readerInput.ReadUInt64())
                {
                    TraceLogger.TraceWarning("BriroVik WARNING TryUnpack: invalid content");
                    return false;
                }

                // Start of the body, needed so that the second hash covers only the content bytes.
                long endOfHeaderPosition = msInput.Position;

                // Read body.
                outContent = readerInput.ReadBytes(length);
                if (outContent.Length != length)
                {
                    TraceLogger.TraceWarning("BriroVik WARNING TryUnpack: insufficient content");
                    return false;
                }
                // The body hash covers just the content bytes and excludes both stored hashes.
                knuthHash = data.GetKnuthHash(offset: (int)endOfHeaderPosition, count: (int)(msInput.Position - endOfHeaderPosition));
                if (knuthHash != readerInput.ReadUInt64())
                {
                    TraceLogger.TraceWarning("BriroVik WARNING TryUnpack: invalid raw content");
                    return false;
                }

                return true;
            }
        }
        catch (global::System.Exception e)
        {
            TraceLogger.TraceError(e, $"BriroVik EXCEPTION {nameof(PacketCodec)}.{nameof(TryUnpack)}");
        }

        return false;
    }

    /// <summary>
    /// Refuses an empty name, null content, content longer than MaxContentLength bytes, or a name
    /// over 32 UTF-8 bytes. Otherwise outPackage is exactly one frame long. On false, outPackage is
    /// null unless the writing itself threw.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:Seal methods that satisfy private interfaces", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1054:URI-like parameters should not be strings", Justification = "<Pending>")]
    public static bool TryPack(string name, global::Garlanix.LocalConnection.BriroVikFlags flags, byte[] content, out byte[] outPackage)
    {
        outPackage = null;

        try
        {
            if (string.IsNullOrEmpty(name))
            {
                TraceLogger.TraceError($"BriroVik ERROR {nameof(PacketCodec)}.{nameof(TryPack)}: Invalid argument");
                return false;
            }
            if (null == content)
            {
                TraceLogger.TraceError($"BriroVik ERROR {nameof(PacketCodec)}.{nameof(TryPack)}: Invalid argument");
                return false;
            }
            if (content.Length > MaxContentLength)
            {
                TraceLogger.TraceWarning(
                    $"BriroVik WARNING {nameof(PacketCodec)}.{nameof(TryPack)}: Content exceeds packable range: {content.Length} > {MaxContentLength}");
                return false;
            }

            byte[] utf8Name = s_encoding.GetBytes(name);
            // Counts encoded bytes, so a name of 11 three-byte characters (33 bytes) is refused
            // even though it has only 11 characters.
            if (utf8Name.Length > MAX_STRING_UTF8_LENGTH)
            {
                TraceLogger.TraceError($"BriroVik ERROR {nameof(PacketCodec)}.{nameof(TryPack)}: {name} is too long > {MAX_STRING_UTF8_LENGTH}");
                return false;
            }
            ulong knuthHash;
            long endOfHeadersPosition;

            // Sized exactly for the layout, so the MemoryStream over it cannot grow, and any write
            // past the computed size throws. For example, a prefix of p bytes, the name "ab" and 3
            // content bytes give p + 1 + 2 + 1 + 4 + 8 + 8 + 2 + 3 = p + 29 bytes.
            outPackage = new byte[s_prefix.Length + sizeof(byte) + sizeof(ushort) + sizeof(byte) + sizeof(int) + sizeof(ulong) + sizeof(ulong) + utf8Name.Length + content.Length];
            using (global::System.IO.MemoryStream msOutput = new global::System.IO.MemoryStream(outPackage))
            using (global::System.IO.BinaryWriter writerOutput = new global::System.IO.BinaryWriter(msOutput))
            {
                // Prefix.
                writerOutput.Write(s_prefix);

                // Format version.
                writerOutput.Write(s_version);

                // Flags.
                writerOutput.Write((ushort)flags);

                // Name.
                writerOutput.Write((byte)utf8Name.Length);
                // Written as raw bytes after the one-byte length, with no terminator.
                writerOutput.Write(utf8Name);

                // Length field.
                writerOutput.Write(content.Length);

                // Hashes the bytes already written into outPackage, from the start to the end of
                // the length field, which is the range TryUnpack checks.
                knuthHash = outPackage.GetKnuthHash(offset: 0, count: (int)msOutput.Position);
                writerOutput.Write(knuthHash);

                // Marks where the body starts so that the second hash covers only the content.
                endOfHeadersPosition = msOutput.Position;

                // Body.
                writerOutput.Write(content);

                // The content hash is the last field and fills the array to its end.
                knuthHash = outPackage.GetKnuthHash(offset: (int)endOfHeadersPosition, count: (int)(msOutput.Position - endOfHeadersPosition));
                writerOutput.Write(knuthHash);
            }

            return true;
        }
        catch (global::System.Exception e)
        {
            TraceLogger.TraceError(e, $"BriroVik EXCEPTION {nameof(PacketCodec)}.{nameof(TryPack)}");
        }

        return false;
    }

    #endregion public

    #endregion classes
}
