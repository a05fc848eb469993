/*
 * Converts object graphs of maps, lists, arrays and scalars to and from a stream of
 * length-prefixed binary records. Each record is a big-endian length, a one-byte type code and a
 * payload. Maps and vectors carry an item count and are followed by their items, so Decode
 * recurses through ReadItem and ReadListItems, and Encode recurses through EncodeObject. Both
 * directions share instance state: the byte order of array payloads, the flags learned from the
 * peer, the scratch buffers and the current input or output stream, so an instance serves one call
 * at a time. Decoded containers are built through a stack of factory callbacks, and registered
 * codable factories turn typed maps into objects and back.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

	/// <summary>
	/// Instances carry the flags decoded from the peer into later Encode calls. That is how the
	/// array byte order and timestamp form chosen by one side reach the other.
	/// </summary>
	public class LxiBinaryObjectCoder : IObjectCoder
	{
		internal const string LXIBINARY_MIME_TYPE = "application/lxi.binary";
		/// <summary>
		/// Option key read by SetOptions to choose the byte order used for array payloads.
		/// </summary>
		internal const string LXI_OPT_BIG_ENDIAN = "lxiBigEndian";

		/// <summary>
		/// Custom type codes occupy the low values. Codes 10 and 12 to 15 are control records that
		/// ReadLxiHeader consumes itself instead of returning them, while 11 marks a null value.
		/// </summary>
		internal const byte LXI_USERDATA_CUSTOM_TIMESTAMP_TAI = 1;
        internal const byte LXI_USERDATA_CUSTOM_TIMEDURATION = 2;
        internal const byte LXI_USERDATA_CUSTOM_REGISTRY = 4;
        internal const byte LXI_USERDATA_CUSTOM_VECTOR = 5;
        internal const byte LXI_USERDATA_CUSTOM_BOOLEAN = 6;
        internal const byte LXI_USERDATA_CUSTOM_ARRAY = 8;
        internal const byte LXI_USERDATA_CUSTOM_TIMESTAMP_UTC = 9;
        internal const byte LXI_USERDATA_CUSTOM_LITTLE_ENDIAN_ARRAY = 10;
        internal const byte LXI_USERDATA_CUSTOM_NULL_VALUE = 11;
        internal const byte LXI_USERDATA_CUSTOM_FLAGS = 12;
        internal const byte LXI_USERDATA_CUSTOM_RESERVED2 = 13;
        internal const byte LXI_USERDATA_CUSTOM_RESERVED3 = 14;
        internal const byte LXI_USERDATA_CUSTOM_RESERVED4 = 15;

        /// <summary>
        /// Primitive type codes count down from 255; ASCII and UTF8 both carry raw string bytes and
        /// are decoded by the same routines.
        /// </summary>
        internal const byte LXI_USERDATA_ASCII = 255;
		internal const byte LXI_USERDATA_INT8 = 254;
		internal const byte LXI_USERDATA_UINT8 = 253;
		internal const byte LXI_USERDATA_INT16 = 252;
		internal const byte LXI_USERDATA_UINT16 = 251;
		internal const byte LXI_USERDATA_INT32 = 250;
		internal const byte LXI_USERDATA_UINT32 = 249;
		internal const byte LXI_USERDATA_INT64 = 248;
		internal const byte LXI_USERDATA_UINT64 = 247;
        internal const byte LXI_USERDATA_FLOAT32 = 246;
		internal const byte LXI_USERDATA_FLOAT64 = 245;
		internal const byte LXI_USERDATA_FLOAT128 = 244;
		internal const byte LXI_USERDATA_UTF8 = 243;

		/// <summary>
		/// Bits of the byte sent in a FLAGS record. Bit 1 says array payloads are little endian;
		/// bit 2 says the sender accepts 12-byte fixed timestamps for DateTime arrays and for dates
		/// outside the unfixed range.
		/// </summary>
		internal const byte FLAGS1_LITTLE_ENDIAN_ARRAY = 1;
		internal const byte FLAGS1_TIMESTAMP_FIXED = 2;

        private const int GC_SIZE_BYTES = 85000;

        /// <summary>
        /// Payload length of the record whose header was read last. ReadItem, ReadListItems and the
        /// string readers size their reads from it, so nothing may read another header between a
        /// header and its payload.
        /// </summary>
        private int lxiLength;
		/// <summary>
		/// Byte order of bulk array payloads only; scalars are always big endian. It is set by
		/// SetOptions and by incoming byte-order and flags records, and Encode announces it to the
		/// peer.
		/// </summary>
		private bool dataArrayBigEndian = false;

		private System.Text.UTF8Encoding strEncoder = new System.Text.UTF8Encoding();
		/// <summary>
		/// Ticks at the Unix epoch; timestamps and date strings are measured from this point in
		/// both directions.
		/// </summary>
		private long dtOffset = new DateTime(1970, 1, 1).Ticks;
		/// <summary>
		/// Single dates from minUnfixedDate to maxUnfixedDate are sent as fixed timestamps even
		/// when the peer has not set FLAGS1_TIMESTAMP_FIXED; all others fall back to a seconds
		/// string.
		/// </summary>
		private DateTime minUnfixedDate = new DateTime(1970, 1, 1);
		private DateTime maxUnfixedDate = new DateTime(2262, 4, 11);
		/// <summary>
		/// Scratch buffers handed to the stream wrappers and to the bulk array copies in
		/// LxiBinaryUtil.
		/// </summary>
		private byte[] inputArrayBuf = new byte[64*1024];
		private byte[] outputArrayBuf = new byte[64*1024];
		/// <summary>
		/// readBuffer and asciiBuffer start small and are replaced by larger arrays when a longer
		/// string arrives; they never shrink.
		/// </summary>
		private byte[] readBuffer = new byte[256];
		private char[] asciiBuffer = new char[256];
		/// <summary>
		/// Prebuilt record for short ASCII strings. Byte 0 is the high length byte and stays 0,
		/// byte 1 is the length, byte 2 is the ASCII type, and up to 255 characters follow.
		/// </summary>
		private byte[] stringHeader = new byte[2 + 1 + 255];
		/// <summary>
		/// Shared space for multi-byte numbers; each read fills it and uses it up before the next
		/// read starts.
		/// </summary>
		private byte[] buf8 = new byte[8];
		private byte[] buf4 = new byte[4];
		private byte[] buf2 = new byte[2];

        /// <summary>
        /// Caches filled by FindAllCodables, keyed by codable name for decoding and by instance
        /// type for encoding; both dictionaries point at the same factory object.
        /// </summary>
        private Dictionary<String, Object> _codablesByName = new Dictionary<String, Object>();
        private Dictionary<Type, Object> _codablesByType = new Dictionary<Type, Object>();
        /// <summary>
        /// Factory callbacks that CreateObject tries from the top down. Index 0 is the default set
        /// up in the constructor, and ReadListItems pushes a codable factory while it reads a map
        /// of that type.
        /// </summary>
        private List<CreateObjectFunc> _createObjectStack = new List<CreateObjectFunc>(100);

        private static Logger log = LogManager.GetLogger("net.java.jddac.jmdi.comm.xml.LxiBinaryCoder");

		public LxiBinaryObjectCoder()
		{
			dataArrayBigEndian = false;
			// Only the length byte and the characters change from one string to the next, so the
			// high length byte and the type byte are set once here.
			stringHeader[0] = 0; stringHeader[2] = LXI_USERDATA_ASCII;

            // Bottom of the factory stack. It asks GlobalCreateObject first; if that yields null
            // it builds ArgMap or ArgList with the size passed to the constructor, or any other
            // type through Activator with the size as the single constructor argument.
            _createObjectStack.Add((string k, Type t, int s) =>
                {
                    object o = null;
					if (GlobalCreateObject != null) {
						o = GlobalCreateObject(k, t, s);
					}
					if (o == null) {
						if (t == typeof(ArgMap)) {
							o = new ArgMap(s);
						} else if (t == typeof(ArgList)) {
							o = new ArgList(s);
						} else {
							o = Activator.CreateInstance(t, s);
						}
					}
					return o;
                });
		}

        /// <summary>
        /// Walks the stack from the newest callback down and returns the first non-null result, so
        /// a pushed codable factory can supply objects and defer anything else to older entries by
        /// returning null.
        /// </summary>
        private Object CreateObject(String name, Type type, int size)
        {
            Object r = null;
            for (int i = _createObjectStack.Count - 1; i >= 0; i--)
            {
                r = _createObjectStack[i](name, type, size);
                if (r != null)
                    break;
            }
            return r;
        }

        /**
         * When set by the caller, the decoder will use this function to create a map or array.
         * The intention here is to allow some of those structures to be cached and re-used.
         * They are large and re-using them potentially
         * reduces the amount of garbage collection needed.
         */
        public static CreateObjectFunc GlobalCreateObject
        {
            // Static, so one callback is shared by every coder instance; the default factory
            // consults it before building anything itself.
            get; set;
        }

        /// <summary>
        /// Snapshot of the peer negotiation state as an ArgMap, so a caller can carry it to another
        /// coder instance. The setter ignores null and reads missing entries as zero or false.
        /// </summary>
        internal ArgMap ReceivedFlags
		{
			get
			{
				return new ArgMap() { 
                    { ReceivedFlagsKey, receivedFlags },
                    { HasReceivedFlagsKey, hasReceivedFlags }, 
                    { HasDecodedMsgKey, hasDecodedMsg } };
			}
			set
			{
				if (value == null)
					return;
				receivedFlags = (byte)value.GetShort(ReceivedFlagsKey, 0);
				hasReceivedFlags = value.GetBool(HasReceivedFlagsKey, false);
				hasDecodedMsg = value.GetBool(HasDecodedMsgKey, false);
			}
		}

        internal void SetOptions(ArgMap opts)
		{
			// The current value is passed as the fallback, so options without this key leave the
			// byte order unchanged.
			this.dataArrayBigEndian = opts.GetBool(LXI_OPT_BIG_ENDIAN, this.dataArrayBigEndian);
		}

		private const String ReceivedFlagsKey = "receivedFlags";
		private const String HasReceivedFlagsKey = "hasReceivedFlgas";
		private const String HasDecodedMsgKey = "hasDecodedMsg";

		/*
		 * Special key used in Maps/Dictionaries to indicate the type of codable object, to make
		 * it easy for receiver to know what type of object this is.
		 */
        public const String CodableTypeKey = "{{type}}";
		private bool hasReceivedFlags = false;  // true if we have received the LXI flags field
		private byte receivedFlags;             // has bits as defined in FLAGS1_*
		private bool hasDecodedMsg = false;     // true if we have decoded anything from LXI stream
		private int decodeLevel = 0;            // levels of structure we were decoded in arrays

		#region Encoding/decoding streams

		/// <summary>
		/// The stream for the call in progress; Decode and Encode set it at the start and clear it
		/// when they finish normally.
		/// </summary>
		private LxiByteStream _input = null;
		private LxiByteStream _output = null;

		/// <summary>
		/// Loops because a stream read may return fewer bytes than asked for. A zero return before
		/// the count is met means the record was cut short, and it raises EndOfStreamException.
		/// </summary>
		private int InputRead(byte[] buf, int offset, int bytesToRead)
		{
			int totalBytesRead = 0;
			while (totalBytesRead < bytesToRead)
			{
				int bytesRead = 0;
				bytesRead = _input.Read(buf, offset + totalBytesRead, bytesToRead - totalBytesRead);
				if (bytesRead == 0)
				{
					throw new EndOfStreamException("Unexpected EOF reading LXI stream");
				}
				totalBytesRead += bytesRead;
			}

			return totalBytesRead;
		}

		private int InputRead(byte[] buf)
		{
			return InputRead(buf, 0, buf.Length);
		}

		private byte InputRead()
		{
			// ReadByte reports the end of the stream as a negative value, which becomes
			// EndOfStreamException here.
			int c = _input.ReadByte();
			if (c < 0)
			{
				throw new EndOfStreamException("Unexpected EOF reading LXI stream");
			}
			return (byte)c;
		}

		/// <summary>
		/// Reads one record header and returns its type code, leaving the payload length in
		/// lxiLength, or returns 0 for the zero-length terminator. Byte-order, flags and reserved
		/// records are consumed here and the loop moves on to the next header, so callers only ever
		/// see data records.
		/// </summary>
		private byte ReadLxiHeader()
		{
			byte userDatatype;
			while (true)
			{
				// Always try to read two bytes first, real support LXI standard hi-bit length encoding
				InputRead(readBuffer, 0, 2);
				byte b0 = readBuffer[0];
				// The two bytes are first taken as a plain 15-bit length; if the top bit is set
				// they are the start of a longer form.
				lxiLength = (b0 << 8) | readBuffer[1];

				// decode of length is here to handle hi-bit-set encoded lengths in LXI standard
				if ((b0 & 0x80) != 0)
				{
					// It was an encoded length, we need to know how many bytes to read to full read it
					if ((b0 & 0xC0) == 0x80)
					{
						// read 0x80xxxxxx xxxxxxxx xxxxxxxx xxxxxxxx to get 30 bit unsigned length value
						InputRead(readBuffer, 2, 2);
						lxiLength = ((int)(readBuffer[0] & 0x3F) << 24) | ((int)(readBuffer[1]) << 16) | ((int)(readBuffer[2]) << 8) | (readBuffer[3]);
					}
					else if ((b0 & 0xE0) == 0xC0)
					{
						// read 0xC0xxxxxx xxxxxxxx xxxxxxxx xxxxxxxx for 62 bit unsigned length value
						InputRead(readBuffer, 2, 6);
						long l;
						l = ((long)(readBuffer[0] & 0x3F));
						l = (l << 8) | ((long)(readBuffer[1]));
						l = (l << 8) | ((long)(readBuffer[2]));
						l = (l << 8) | ((long)(readBuffer[3]));
						l = (l << 8) | ((long)(readBuffer[4]));
						l = (l << 8) | ((long)(readBuffer[5]));
						l = (l << 8) | ((long)(readBuffer[6]));
						l = (l << 8) | ((long)(readBuffer[7]));
						if (l > int.MaxValue)
						{
							throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture,"Comm Fabric Internal Error: Object length too long: {0}", l));
						}
						lxiLength = (int)l;
					}
				}
				if (lxiLength == 0)
				{
					// This significant marker indicates end of our LXI objcet.
					return 0; //done reading. Stream should contain only one LXI object.
				}
				else
				{
					// read the user data
					userDatatype = InputRead();
					// Codes 10 and 12 to 15 are handled here; 11 is excluded so that the null
					// marker reaches ReadItem as a data value.
					if (userDatatype >= LXI_USERDATA_CUSTOM_LITTLE_ENDIAN_ARRAY && userDatatype <= LXI_USERDATA_CUSTOM_RESERVED4
						&& userDatatype != LXI_USERDATA_CUSTOM_NULL_VALUE)
					{
						// Must be custom type we don't handle normally, so handle to special cases.
						// These are other-than-marker types/flags that are processed for every message
						switch (userDatatype)
						{
						case LXI_USERDATA_CUSTOM_LITTLE_ENDIAN_ARRAY:
							if (lxiLength != 1)
							{
								throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
									"Invalid length receiving little endian flag, got {0} instead of 1", lxiLength));
							}
							// A zero byte means arrays are big endian; any other value means
							// little endian.
							dataArrayBigEndian = (ReadUInt8() == 0);
							hasDecodedMsg = true;
							break;
						case LXI_USERDATA_CUSTOM_FLAGS:
							hasReceivedFlags = true;
							hasDecodedMsg = true;
							receivedFlags = ReadUInt8();
							// Only the FLAGS1_LITTLE_ENDIAN_ARRAY bit decides the byte order. The
							// whole byte is kept in receivedFlags for the timestamp choice when
							// encoding, and any payload bytes after the first are skipped.
							dataArrayBigEndian = ((receivedFlags & FLAGS1_LITTLE_ENDIAN_ARRAY) == 0);
							for (int i = 1; i < lxiLength; i++)
							{
								ReadInt8();
							}
							break;
						case LXI_USERDATA_CUSTOM_RESERVED2:
						case LXI_USERDATA_CUSTOM_RESERVED3:
						case LXI_USERDATA_CUSTOM_RESERVED4:
							for (int i = 0; i < lxiLength; i++)
							{
								ReadInt8();
							}
							break;
						}
						// After a control record, go back and read the next header.
						continue;
					}
					break;
				}
			}
			return userDatatype;
		}

		private sbyte ReadInt8()
		{
			return (sbyte)InputRead();
		}

		private short ReadInt16()
		{
			InputRead(buf2, 0, 2);
			// Big endian: the first byte is the high byte, and the cast to short restores the
			// sign.
			return (short)((buf2[0] << 8) | buf2[1]);
		}
		private int ReadInt32()
		{
			InputRead(buf4, 0, 4);
			return ((buf4[0] << 24) | (buf4[1] << 16) | (buf4[2] << 8) | buf4[3]);
		}

		private long ReadInt64()
		{
			InputRead(buf8, 0, 8);
			// The high word is widened to long before the shift, and the low word is cast through
			// uint so its top bit does not spread into the high half. Example: bytes 00 00 00 01
			// FF FF FF FF give 0x1FFFFFFFF.
			return (long)((buf8[0] << 24) | (buf8[1] << 16) | (buf8[2] << 8) | buf8[3]) << 32 // up shift in 64 bit op
				| (uint)((buf8[4] << 24) | (buf8[5] << 16) | (buf8[6] << 8) | buf8[7]); // less bits assigned to long: sign extended
		}

		private byte ReadUInt8()
		{
			return InputRead();
		}

		private ushort ReadUInt16()
		{
			InputRead(buf2, 0, 2);
			return (ushort)((buf2[0] << 8) | buf2[1]);
		}

		private uint ReadUInt32()
		{
			InputRead(buf4);
			return (((uint)(buf4[0])) << 24) | ((uint)(buf4[1]) << 16) | ((uint)buf4[2] << 8) | buf4[3];
		}

		private ulong ReadUInt64()
		{
			InputRead(buf8);
			return (ulong)((buf8[0] << 24) | (buf8[1] << 16) | (buf8[2] << 8) | buf8[3]) << 32 // up shift in 64 bit op
				| (uint)((buf8[4] << 24) | (buf8[5] << 16) | (buf8[6] << 8) | buf8[7]); // less bits: no sign extend
		}

        private float ReadFloat32()
        {
            InputRead(buf4, 0, 4);
            // The wire holds the value big endian, so on little-endian hosts the four bytes are
            // reversed before BitConverter reads them.
            if (BitConverter.IsLittleEndian)
            {
                byte tmp = buf4[0];
                byte tmp2 = buf4[1];
                buf4[0] = buf4[3];
                buf4[1] = buf4[2];
                buf4[2] = tmp2;
                buf4[3] = tmp;
            }
            return BitConverter.ToSingle(buf4, 0);
        }

        private double ReadFloat64()
		{
			InputRead(buf8);
			// Builds the 64-bit pattern the same way as ReadInt64 and reinterprets it, so no host
			// byte swap is needed.
			return BitConverter.Int64BitsToDouble(
				(long)((buf8[0] << 24) | (buf8[1] << 16) | (buf8[2] << 8) | buf8[3]) << 32
				| (uint)((buf8[4] << 24) | (buf8[5] << 16) | (buf8[6] << 8) | buf8[7]));
		}

		/// <summary>
		/// Reads the payload of a string record whose header is already consumed. ASCII-only
		/// content is copied byte for byte into chars; any byte of 128 or above switches to UTF-8
		/// decoding of the whole payload.
		/// </summary>
		private String ReadStringContent()
		{
			if (lxiLength > readBuffer.Length)
			{
				readBuffer = new byte[lxiLength];
			}
			InputRead(readBuffer, 0, lxiLength);
			if (lxiLength == 1 && readBuffer[0] == 0)
			{
				// Handle special case of empty string in LxiBinary.pm
				return String.Empty;
			}
			if (lxiLength > asciiBuffer.Length)
			{
				asciiBuffer = new char[lxiLength];
			}
			int index;
			for (index = 0; index < lxiLength; index++)
			{
				byte c;
				c = readBuffer[index];
				if (c >= 128)
				{
					break;
				}
				else
				{
					asciiBuffer[index] = (char)c;
				}
			}
			if (index == lxiLength)
			{
				return new String(asciiBuffer, 0, lxiLength);
			}
			else
			{
				return strEncoder.GetString(readBuffer, 0, lxiLength);
			}
		}

		/// <summary>
		/// Reads a whole string record, header included, as used for map keys and for the later
		/// elements of string arrays. For a record of any other type the returned key is an error
		/// message that names the type code.
		/// </summary>
		private String ReadString()
		{
			String key;
			byte lxiType = ReadLxiHeader();
			if (lxiType == LXI_USERDATA_UTF8 || lxiType == LXI_USERDATA_ASCII)
			{
				if (lxiLength > readBuffer.Length)
				{
					readBuffer = new byte[lxiLength];
				}
				InputRead(readBuffer, 0, lxiLength);
				if (lxiLength == 1 && readBuffer[0] == 0)
				{
					// Handle special case of empty string in LxiBinary.pm
					key = String.Empty;
				}
				else
				{
					if (lxiLength > asciiBuffer.Length)
					{
						asciiBuffer = new char[lxiLength];
					}
					int index;
					for (index = 0; index < lxiLength; index++)
					{
						byte c;
						c = readBuffer[index];
						if (c >= 128)
						{
							break;
						}
						else
						{
							asciiBuffer[index] = (char)c;
						}
					}
					if (index == lxiLength)
					{
						key = new String(asciiBuffer, 0, lxiLength);
					}
					else
					{
						key = strEncoder.GetString(readBuffer, 0, lxiLength);
					}
				}
			}
			else
			{
				key = String.Format(CultureInfo.InvariantCulture,"Comm Fabric Internal Error: Expected string Map key, but object type is {0}", lxiType);
			}
			return key;
		}

        /// <summary>
        /// Reads the 12-byte form written by AddTimeRepresentation. A negative first word means
        /// every field was bit-inverted, so XOR with all ones restores the magnitude, and the sign
        /// is applied only after the seconds and sub-second parts are summed.
        /// </summary>
        private DateTime ReadTimestamp()
        {
            int secH16 = ReadInt16();
            bool isPos = secH16 >= 0;
            int sign = isPos ? 0 : ~0;
            secH16 = sign ^ secH16;
            int sec32 = sign ^ ReadInt32();
            int intraSec = sign ^ ReadInt32();
            ushort fixed1 = ReadUInt16();
            long endTicks;
            // High second words beyond plus or minus 200 are clamped to the ends of the DateTime
            // range instead of being multiplied out.
            if (secH16 > 200)
            {
                endTicks = DateTime.MaxValue.Ticks;
            }
            else if (secH16 < -200)
            {
                endTicks = DateTime.MinValue.Ticks;
            }
            else
            {
                endTicks = (((long)secH16 << 32) | (0xFFFFFFFF & sec32))
                * TimeSpan.TicksPerSecond;
                // The writer stores the sub-second part as ticks times 100. Example: 1.5 seconds
                // after the epoch arrives as seconds 1 and intraSec 500000000, giving 10000000
                // plus 5000000 ticks before dtOffset is added.
                int centurySec = intraSec / 100;
                endTicks += centurySec;
                endTicks = endTicks * (isPos ? 1 : -1) + dtOffset;   // Tack-on adjustment for epoch difference

            }
            // Check for 64 bit over/underflow
            if (endTicks < DateTime.MinValue.Ticks)
            {
                endTicks = DateTime.MinValue.Ticks;
            }
            else if (endTicks > DateTime.MaxValue.Ticks)
            {
                endTicks = DateTime.MaxValue.Ticks;
            }
            DateTime newDate = new DateTime(endTicks, DateTimeKind.Utc);
            // The value is built as UTC and handed back in local time.
            return newDate.ToLocalTime();
        }

        private DateTime ReadTimeDuration()
        {
            // Durations use the same 12-byte layout and come back as DateTime values.
            return ReadTimestamp();
		}

		/// <summary>
		/// Reads a count whose width in bytes is given by the caller, taken from the record length:
		/// 1, 2, 4 or 8. The 4- and 8-byte forms must fit a non-negative int, and any other width
		/// throws NotSupportedException.
		/// </summary>
		private int ReadLengthField(int numBytes)
		{
			int length;
			switch (numBytes)
			{
				case 1:
					length = ReadUInt8();
					break;
				case 2:
					length = ReadUInt16();
					break;
				case 4:
					uint length32 = ReadUInt32();
					if (length32 > int.MaxValue)
					{
						throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture,"Comm Fabric Internal Error: Object length too long: {0}", length32));
					}
					length = (int)length32;
					break;
				case 8:
					long length64 = ReadInt64();
					if (length64 < 0 || length64 > int.MaxValue)
					{
						throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture,"Comm Fabric Internal Error: Object length too long: {0}", length64));
					}
					length = (int)length64;
					break;
				default:
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,"Unexpected number of LXI length bytes: got {0}, should be 1,2,4, or 8", numBytes));
			}
			return length;
		}

		/// <summary>
		/// Reads a map (registry) or vector once its header is consumed; the item count uses the
		/// record length as its width. Map entries are a string key record and then a value, while
		/// vector entries are values only, each given its index as the name for CreateObject.
		/// </summary>
		private Object ReadListItems(bool isVector, String name)
		{
			CodableMapFactory ourCodableMapFactory = null;
            ArgMap map = null;
			ArgList list = null;

			int numItems = ReadLengthField(lxiLength);
			// Deeper than 100 nested containers, the count has been read but the items are not,
			// and the caller gets an error string in place of the container.
			if (decodeLevel > 100)
			{
				return "Comm Fabric Internal Error: ArgMap's nested too deep (>100), possible loop where ArgMap is referenced by itself or a nested ArgMap.";
			}
			decodeLevel++;
			// Non-empty maps are created when the first key is seen, so a codable factory found
			// through a leading type key can build the map itself; an empty map has no key and is
			// made here.
			if (isVector)
			{
				list = (ArgList)CreateObject(name, typeof(ArgList), numItems);
			}
			else if (numItems == 0)
			{
				map = (ArgMap)CreateObject(name, typeof(ArgMap), 0);  // special case for empty ArgMaps
			}
			for (int i = 0; i < numItems; i++)
			{
				Object value;
				String key;
				if (isVector == false)
				{
					key = ReadString();
					// The type key's value names a registered factory, which is pushed onto the
					// create stack so that objects inside the map are built by it; the key and
					// name are still stored in the map.
					if (key.Equals(CodableTypeKey))
					{
						// We found a codeable type key first, see if we can map to a registered class.
						String codableName = ReadString();
						ourCodableMapFactory = (CodableMapFactory)GetCodableFactoryByName(codableName); 
                        if(ourCodableMapFactory != null)
                            _createObjectStack.Add(ourCodableMapFactory.CreateObject);

						// Now set-up the final map to be returned that has the type
						if (map == null)
							map = (ArgMap)CreateObject(name, typeof(ArgMap), numItems);
						map[key] = codableName;

						// And try to read the next value again...
						continue;
					}
					else
					{
						if (map == null)
							map = (ArgMap)CreateObject(name, typeof(ArgMap), numItems);
					}
				}
				else
				{
					key = Convert.ToString(i, CultureInfo.InvariantCulture);
				}
				// ReadItem gets the key as its name so that factories can choose by field name, as
				// DoubleArrayPool does with the name array.
				value = ReadItem(key);
				if (isVector)
				{
					list.Add(value);
				}
				else
				{
					map[key] = value;
				}
			}
            decodeLevel--;
            // If we have a locally registered codable type map factory, use it convert to that 
            // object type. We also need to pop our codable map factory it off the create stack.
            if (isVector == false && ourCodableMapFactory != null)
            {
                // Popped before Decode so the factory affects only objects inside this map; it
                // then turns the filled map into the typed object.
                _createObjectStack.RemoveAt(_createObjectStack.Count - 1);
                return ourCodableMapFactory.Decode(map);
            }
			else
			{
				return isVector ? (Object)list : (Object)map;
			}
		}

		/// <summary>
		/// Reads one value record, either a plain value or an array. An array starts with a
		/// CUSTOM_ARRAY record whose payload is the element type byte and a count in lxiLength
		/// minus 1 bytes; for a non-zero count the data record follows, and reading its header here
		/// leaves lxiLength as the data length.
		/// </summary>
		private Object ReadItem(String name)
		{
			Object newItem = null;
			bool isArray = false;
			int numArrayElements = 1;

			byte lxiType = ReadLxiHeader();
			if (lxiType == LXI_USERDATA_CUSTOM_ARRAY)
			{
				isArray = true;
				lxiType = (byte)ReadInt8();
				numArrayElements = ReadLengthField(lxiLength - 1);
				// An empty array has no data record, so lxiLength is zeroed and the element counts
				// below also come out as zero.
				if (numArrayElements == 0)
				{
					lxiLength = 0;
				}
				else
				{
					lxiType = ReadLxiHeader();
				}
			}

			// Most types recompute the element count as lxiLength divided by the element size, and
			// a single element without an array header becomes a scalar. Example: an INT32 record
			// of length 12 yields an int[3].
			switch (lxiType)
			{
				case LXI_USERDATA_CUSTOM_TIMESTAMP_TAI:
				case LXI_USERDATA_CUSTOM_TIMESTAMP_UTC:
					// Each timestamp takes 12 bytes.
					numArrayElements = lxiLength / 12;
					if (numArrayElements == 1 && !isArray)
						newItem = ReadTimestamp();
					else
					{
						DateTime[] timeArray = (DateTime[])CreateObject(name, typeof(DateTime[]), numArrayElements);
						for (int i = 0; i < numArrayElements; i++)
							timeArray[i] = ReadTimestamp();
						newItem = timeArray;
					}
					break;

				case LXI_USERDATA_CUSTOM_TIMEDURATION:
					numArrayElements = lxiLength / 12;
					if (numArrayElements == 1 && !isArray)
						newItem = ReadTimeDuration();
					else
					{
						DateTime[] timeArray = (DateTime[])CreateObject(name, typeof(DateTime[]), numArrayElements);
						for (int i = 0; i < numArrayElements; i++)
							timeArray[i] = ReadTimeDuration();
						newItem = timeArray;
					}
					break;

				case LXI_USERDATA_CUSTOM_VECTOR:
					newItem = ReadListItems(true, name);
					break;
				case LXI_USERDATA_CUSTOM_REGISTRY:
					newItem = ReadListItems(false, name);
					break;
				case LXI_USERDATA_UTF8:
				case LXI_USERDATA_ASCII:
					// Only the first string's header was read by the array handling above, so it
					// goes through ReadStringContent and every later element through ReadString
					// with its own header.
					if (isArray == false)
					{
						newItem = ReadStringContent();
					}
					else
					{
						String[] content = (String[])CreateObject(name, typeof(String[]), numArrayElements);
						for (int i = 0; i < numArrayElements; i++)
						{
							// First element of list handled specially
							if (i == 0)
							{
								content[i] = ReadStringContent();
							}
							else
							{
								content[i] = ReadString();
							}
						}
						newItem = content;
					}
					break;

				case LXI_USERDATA_CUSTOM_BOOLEAN:
					if (isArray == false)
					{
						newItem = (ReadInt8() != 0);
					}
					else
					{
						// boolean tight arrays have a oddball encoding where values are packed
						// into bytes.  Unpack them.
						bool[] content = (bool[])CreateObject(name, typeof(bool[]), numArrayElements);
						// The count comes from the array header. Example: 10 values arrive in 2
						// bytes; value 0 is bit 0x80 of the first byte, and values 8 and 9 are the
						// top two bits of the second byte.
						for (int i = 0; i < content.Length; )
						{
							byte flags = (byte)ReadInt8();
							int mask = 0x80;
							for (int j = 0; j < 8 && i < content.Length; i++, j++)
							{
								if ((flags & mask) != 0)
								{
									content[i] = true;
								}
								else
								{
									content[i] = false;
								}
								mask >>= 1;
							}
						}
						newItem = content;
					}
					break;

				case LXI_USERDATA_CUSTOM_NULL_VALUE:
					// The null record carries one payload byte, which is read and discarded.
					ReadInt8();   // Just ignore NULL value, make sure mucky-mucks know there is no value.
					newItem = null;
					break;

				case LXI_USERDATA_INT8:
					{
						numArrayElements = lxiLength;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadInt8();
						}
						else
						{
							// Signed bytes also decode into a byte array, filled straight from the
							// stream.
							byte[] content = (byte[])CreateObject(name, typeof(byte[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length);
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_INT16:
					{
						numArrayElements = lxiLength / 2;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadInt16();
						}
						else
						{
							short[] content = (short[])CreateObject(name, typeof(short[]), numArrayElements);
							// The last argument is true exactly when the sender's array byte order
							// differs from this host's byte order.
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_INT32:
					{
						numArrayElements = lxiLength / 4;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadInt32();
						}
						else
						{
							int[] content = (int[])CreateObject(name, typeof(int[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_INT64:
					{
						numArrayElements = lxiLength / 8;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadInt64();
						}
						else
						{
							long[] content = (long[])CreateObject(name, typeof(long[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_UINT8:
					{
						numArrayElements = lxiLength;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadUInt8();
						}
						else
						{
							byte[] content = (byte[])CreateObject(name, typeof(byte[]), numArrayElements);
							// One byte per element and no byte order, so the payload is read
							// straight into the array.
							InputRead(content, 0, numArrayElements);
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_UINT16:
					{
						numArrayElements = lxiLength / 2;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadUInt16();
						}
						else
						{
							ushort[] content = (ushort[])CreateObject(name, typeof(ushort[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_UINT32:
					{
						numArrayElements = lxiLength / 4;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadUInt32();
						}
						else
						{
							uint[] content = (uint[])CreateObject(name, typeof(uint[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_UINT64:
					{
						numArrayElements = lxiLength / 8;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadUInt64();
						}
						else
						{
							ulong[] content = (ulong[])CreateObject(name, typeof(ulong[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				case LXI_USERDATA_FLOAT32:
					{
						numArrayElements = lxiLength / 4;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadFloat32();
						}
						else
						{
							float[] content = (float[])CreateObject(name, typeof(float[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

                case LXI_USERDATA_FLOAT64:
					{
						numArrayElements = lxiLength / 8;  // for bytes, array length = length of object, less 2 has no overhead
						if (numArrayElements == 1 && !isArray)
						{
							newItem = ReadFloat64();
						}
						else
						{
							double[] content = (double[])CreateObject(name, typeof(double[]), numArrayElements);
							LxiBinaryUtil.CopyFromStream(_input, content, 0, content.Length, (dataArrayBigEndian == BitConverter.IsLittleEndian));
							newItem = content;
						}
					}
					break;

				default:
					// Unknown type codes are reported on the console and their payload is skipped,
					// so decoding continues with a null value.
					Console.Out.WriteLine("skipping " + Convert.ToString(lxiLength, CultureInfo.InvariantCulture) + " unrecognized bytes");
					for (int i = 0; i < lxiLength; i++)
					{
						ReadInt8();
					}
					break;
			}
			return newItem;
		}

		#endregion Encoding/decoding streams

		#region routines for reading the encoded data

		private void AddByte(byte v)
		{
			// Every write in this class goes through _output, which Encode sets.
			_output.WriteByte(v);
		}

		private void AddInt16(short v)
		{
			// Integers are written most significant byte first.
			AddByte((byte)(v >> 8));
			AddByte((byte)(v >> 0));
		}
		private void AddInt32(int v)
		{
			AddByte((byte)(v >> 24));
			AddByte((byte)(v >> 16));
			AddByte((byte)(v >> 8));
			AddByte((byte)(v >> 0));
		}
		private void AddInt64(long v)
		{
			AddByte((byte)(v >> 56));
			AddByte((byte)(v >> 48));
			AddByte((byte)(v >> 40));
			AddByte((byte)(v >> 32));
			AddByte((byte)(v >> 24));
			AddByte((byte)(v >> 16));
			AddByte((byte)(v >> 8));
			AddByte((byte)(v >> 0));
		}

        private void AddFloat32(float f32)
        {
            // Takes the host's IEEE bits as an int and writes them with AddInt32, which gives
            // big-endian order on any host.
            byte[] bytes32 = BitConverter.GetBytes(f32);
            AddInt32(BitConverter.ToInt32(bytes32, 0));
        }

        private void AddFloat64(double f64)
        {
            // Writes the double's bit pattern big endian through buf8 in one call.
            long bits64 = BitConverter.DoubleToInt64Bits(f64);
            buf8[0] = (byte)(bits64 >> 56);
            buf8[1] = (byte)(bits64 >> 48);
            buf8[2] = (byte)(bits64 >> 40);
            buf8[3] = (byte)(bits64 >> 32);
            buf8[4] = (byte)(bits64 >> 24);
            buf8[5] = (byte)(bits64 >> 16);
            buf8[6] = (byte)(bits64 >> 8);
            buf8[7] = (byte)(bits64 >> 0);
            AddBytes(buf8, 0, 8);
        }

        private void AddBytes(byte[] v)
		{
			_output.Write(v, 0, v.Length);
		}

		private void AddBytes(byte[] v, int offset, int count)
		{
			_output.Write(v, offset, count);
		}

		/**
		 * Writes a timestamp as 12 bytes: the UTC ticks since Jan 1, 1970 are split into
		 * whole seconds (high 16 bits and low 32 bits) and the remaining ticks times 100,
		 * followed by a 16 bit sign word. Negative values are stored as magnitude with all
		 * fields inverted.
		 */
		private void AddTimeRepresentation(DateTime dTime)
		{
            // Converted to UTC before being measured from dtOffset.
            DateTime utcTime = dTime.ToUniversalTime();
            long tmp = utcTime.Ticks - dtOffset;
			bool isneg = (tmp < 0);
			int sign = (tmp < 0) ? ~0 : 0;
			if (isneg)
				tmp = -tmp;

			long sec = tmp / TimeSpan.TicksPerSecond;
			int h16 = sign ^ (int)(sec >> 32);  // mask the neg flag in the remainder's hi 16 bits
			int l32 = sign ^ (int)((UInt32.MaxValue) & sec);
			long remainder = (tmp - (sec * TimeSpan.TicksPerSecond));
			int m32 = sign ^ (int)(remainder * 100);

			AddInt16((short)h16); // sign extended for negative numbers
			AddInt32(l32);
			AddInt32(m32);
			AddInt16((short)sign);
		}

		/// <summary>
		/// Chooses the shortest of three forms: below 32768 as two bytes, below 2^30 as four bytes
		/// with the top bit set, otherwise eight bytes with the top two bits set. Zero is the
		/// terminator and throws; for example 40000 is written as 80 00 9C 40.
		/// </summary>
		private void EncodeLength(long len)
		{
			if (len == 0)
			{
				throw new System.InvalidOperationException("Internal LXI error: Length of element 0, should be >0");
			}
			else if (len < (1 << 15))
			{
				AddInt16((short)len);
			}
			else if (len < (1 << 30))
			{
				len |= unchecked((int)0x80000000);
				AddInt32((int)len);
			}
			else
			{
				len |= unchecked((long)0xC000000000000000);
				AddInt64(len);
			}
		}

		private void EncodeHeader(byte type, long len)
		{
			EncodeLength(len);
			AddByte(type);
		}

		/// <summary>
		/// Writes a CUSTOM_ARRAY record whose payload is the element type and then the count in 1,
		/// 2, 4 or 8 bytes; the length word is 1 plus that width. Example: 200 elements give 00 02,
		/// the array code, the element type, then C8.
		/// </summary>
		private void EncodeArrayHeaderCount(byte type, long count)
		{
			if (count < (1 << 8))
			{
				AddInt16(1 + 1);
				AddByte(LXI_USERDATA_CUSTOM_ARRAY);
				AddByte(type);
				AddByte((byte)count);
			}
			else if (count < (1 << 16))
			{
				AddInt16(1 + 2);
				AddByte(LXI_USERDATA_CUSTOM_ARRAY);
				AddByte(type);
				AddInt16((short)count);
			}
			else if (count < (1L << 32))
			{
				AddInt16(1 + 4);
				AddByte(LXI_USERDATA_CUSTOM_ARRAY);
				AddByte(type);
				AddInt32((int)count);
			}
			else
			{
				AddInt16(1 + 8);
				AddByte(LXI_USERDATA_CUSTOM_ARRAY);
				AddByte(type);
				AddInt64(count);
			}
		}

		// Needed when encoding arrays to emulate the LOB->arrayHeader() stuff
		private void EncodeArrayHeader(byte type, int count, long numBytes)
		{
			// Arrays of more than one non-boolean element go out as a bare data record and the
			// reader derives the count from its length. Zero or one element needs the count record
			// so it is not read as a scalar, and so do booleans, whose packed bytes do not give an
			// exact count.
			if (count <= 1 || type == LXI_USERDATA_CUSTOM_BOOLEAN)
			{
				EncodeArrayHeaderCount(type, count);
			}
			// An empty array gets no data record, because a zero length would read as the
			// terminator.
			if (count > 0)
			{
				EncodeHeader(type, numBytes);
			}
		}

		/// <summary>
		/// Writes a vector or registry header whose payload is only the item count, sized to 1, 2,
		/// 4 or 8 bytes so ReadListItems can take the width from the length. Example: 5 items give
		/// 00 01, the type code, 05; 300 items give 00 02, the type code, 01 2C.
		/// </summary>
		private void EncodeListHeaderCount(byte type, long count)
		{
			if (count < (1 << 7))  // 127
			{
				AddInt16(1);
				AddByte(type);
				AddByte((byte)count);
			}
			else if (count < (1 << 16))
			{
				AddInt16(1 + 1);
				AddByte(type);
				AddInt16((short)count);
			}
			else if (count < (1L << 32))
			{
				AddInt16(4);
				AddByte(type);
				AddInt32((int)count);
			}
			else
			{
				AddInt16(8);
				AddByte(type);
				AddInt64(count);
			}
		}

		private void EncodeList(System.Collections.IList v)
		{
			// List items are written as values without names.
			EncodeListHeaderCount(LXI_USERDATA_CUSTOM_VECTOR, v.Count);

			for (int i = 0; i < v.Count; i++)
			{
				Object value = v[i];
				EncodeObject(null, value);
			}
		}

        /// <summary>
        /// Writes a registry whose first entry is the codable type name, when there is one, so the
        /// reader can push the matching factory before the other entries arrive. The count gains
        /// one only for a name passed in, since a name already stored in the map is already
        /// counted.
        /// </summary>
        private void EncodeArgMap(ArgMap aa, String codableType)
        {
            String codableName = codableType;
            if (codableName == null && aa.ContainsKey(CodableTypeKey))
                codableName = (String)aa[CodableTypeKey];
            bool wasCodableType = (codableType != null);
            EncodeListHeaderCount(LXI_USERDATA_CUSTOM_REGISTRY, aa.Count + (wasCodableType ? 1 : 0));
            if (codableName != null)
                EncodeObject(CodableTypeKey, codableName);

            foreach (KeyValuePair<String, Object> ee in aa)
            {
                String key = ee.Key;
                // The type entry was written first, so it is skipped here to avoid writing it
                // twice.
                if (CodableTypeKey.Equals(key))
                    continue;
                EncodeObject(key, ee.Value);
            }
        }

        private void EncodeMap(System.Collections.IDictionary aa)
        {
            // Other dictionaries are copied into an ArgMap and written with no codable name.
            EncodeArgMap(new ArgMap(aa), null);
        }

        private void EncodeString(String s)
		{
			// Null and empty strings are both written as a length-1 ASCII record holding a zero
			// byte, which the readers turn back into an empty string.
			if (string.IsNullOrEmpty(s))
			{
				EncodeHeader(LXI_USERDATA_ASCII, 1);  // This is a bug in LxiBinary.pm library. But accomodate it
				AddByte(0);
				return;
			}
			else
			{
				byte[] bytes;
				// Strings under 256 characters that are all ASCII go out in one write of the
				// prebuilt record; for example abc is written as 00 03 FF and then its three
				// character bytes.
				if (s.Length < 256)
				{
					stringHeader[1] = (byte)s.Length;
					int index = 3;
					int i;
					for (i = 0; i < s.Length; i++)
					{
						char c = s[i];
						if (c >= 128)
							break;
						stringHeader[index++] = (byte)c;
					}
					if (i == s.Length)
					{
						_output.Write(stringHeader, 0, 2 + 1 + s.Length);
						return;
					}
				}
				// Otherwise the UTF-8 length decides the type: equal to the character count means
				// every character was ASCII; any other length means UTF8.
				bytes = strEncoder.GetBytes(s);
				if (bytes.Length == s.Length)
				{
					// contains all ASCII bytes, new encode them as ascii
					EncodeHeader(LXI_USERDATA_ASCII, bytes.Length);
				}
				else
				{
					// contains UTF-8 bytes
					EncodeHeader(LXI_USERDATA_UTF8, bytes.Length);
				}
				AddBytes(bytes);

				return;
			}
		}

		/// <summary>
		/// Encodes length elements of an array starting at offset, so ArraySegment values can use
		/// it too; each branch writes the array header and then the elements.
		/// </summary>
		private void EncodeArrayType(Object obj, int offset, int length)
		{
			if (obj is String[])
			{
				String[] content = (String[])obj;
				// String arrays always get a count record, and each element is its own string
				// record, matching the first-element handling in ReadItem.
				EncodeArrayHeaderCount(LXI_USERDATA_ASCII, length);
				for (int i = offset; i < offset + length; i++)
				{
					EncodeString(content[i]);
				}
			}
			else if (obj is sbyte[])
			{
				sbyte[] content = (sbyte[])obj;

				EncodeArrayHeader(LXI_USERDATA_INT8, length, length);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, outputArrayBuf);
			}
			else if (obj is byte[])
			{
				byte[] content = (byte[])obj;

				EncodeArrayHeader(LXI_USERDATA_INT8, length, length);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, outputArrayBuf);
			}
			else if (obj is int[])
			{
				int[] content = (int[])obj;

				EncodeArrayHeader(LXI_USERDATA_INT32, length, length * 4);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, this.dataArrayBigEndian == BitConverter.IsLittleEndian, outputArrayBuf);
			}
			else if (obj is short[])
			{
				short[] content = (short[])obj;

				EncodeArrayHeader(LXI_USERDATA_INT16, length, length * 2);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, this.dataArrayBigEndian == BitConverter.IsLittleEndian, outputArrayBuf);
			}
			else if (obj is long[])
			{
				long[] content = (long[])obj;

				EncodeArrayHeader(LXI_USERDATA_INT64, length, length * 8);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, this.dataArrayBigEndian == BitConverter.IsLittleEndian, outputArrayBuf);
			}
			else if (obj is bool[])
			{
				bool[] content = (bool[])obj;

				EncodeArrayHeader(LXI_USERDATA_CUSTOM_BOOLEAN, length, (length + 7) / 8);
				if (length > 0)
				{
					// Eight values per byte, the first in the top bit. Example: 10 values need (10
					// + 7) / 8 = 2 bytes, and values 8 and 9 land in bits 0x80 and 0x40 of the
					// second byte.
					byte[] barray = new byte[(length + 7) / 8];
					for (int i = 0; i < length; i += 8)
					{
						byte val = 0;
						int mask = 0x80;
						for (int j = i; j < i + 8 && j < length; j++)
						{
							if (content[j + offset])
							{
								val |= (byte)mask;
							}
							mask >>= 1;
						}
						barray[i / 8] = val;

					}
					AddBytes(barray);
				}
			}
			else if (obj is Double[])
			{
				Double[] content = (Double[])obj;

				EncodeArrayHeader(LXI_USERDATA_FLOAT64, length, length * 8);
				LxiBinaryUtil.CopyToStream(_output, content, offset, length, this.dataArrayBigEndian == BitConverter.IsLittleEndian, outputArrayBuf);
			}
            else if (obj is Single[])
            {
                Single[] content = (Single[])obj;
                EncodeArrayHeader(LXI_USERDATA_FLOAT32, length, length * 4);
                LxiBinaryUtil.CopyToStream(_output, content, offset, length, this.dataArrayBigEndian == BitConverter.IsLittleEndian, outputArrayBuf);
            }
			else if (obj is DateTime[])
			{
				DateTime[] content = (DateTime[])obj;
				// DateTime arrays use fixed timestamps only when the peer's flags allow it;
				// otherwise each element is sent as a seconds string inside a string array.
				if ((receivedFlags & FLAGS1_TIMESTAMP_FIXED) != 0)
				{
					EncodeArrayHeader(LXI_USERDATA_CUSTOM_TIMESTAMP_UTC, length, length * 12);
					for (int i = offset; i < offset + length; i++)
					{
						DateTime newTime = content[i];
						AddTimeRepresentation(newTime);
					}
				}
				else
				{
					EncodeArrayHeaderCount(LXI_USERDATA_ASCII, length);
					for (int i = offset; i < offset + length; i++)
					{
						String dtString = ConvertDateTime2String(content[i]);
						EncodeString(dtString);
					}
				}
			}
			else
			{
				EncodeString("Comm Fabric Internal Error: Unsupported Array type: " + obj.GetType().ToString());
			}
		}

        /// <summary>
        /// Seconds since the epoch as an invariant-culture decimal; for example 1.5 seconds after
        /// dtOffset becomes 1.5.
        /// </summary>
        private String ConvertDateTime2String(DateTime dt)
        {
            return (((1.0 * (dt.ToUniversalTime().Ticks - this.dtOffset)) / TimeSpan.TicksPerSecond).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes null, strings, integers, booleans, floats and DateTime values and returns true;
        /// any other type returns false without writing, so EncodeObject can try codable factories.
        /// Null becomes a NULL_VALUE record with one zero byte, which ReadItem discards.
        /// </summary>
        private bool EncodeScalarType(Object obj)
		{
            if (obj == null)
            {
                EncodeHeader(LXI_USERDATA_CUSTOM_NULL_VALUE, 1);
                AddByte(0);
            }
            else if (obj is String)
			{
				String content = (String)obj;

				EncodeString(content);
			}
			else if (obj is Byte)
			{
				byte content = (byte)obj;

				EncodeHeader(LXI_USERDATA_UINT8, 1);
				AddByte(content);
			}
			else if (obj is sbyte)
			{
				sbyte content = (sbyte)obj;

				EncodeHeader(LXI_USERDATA_INT8, 1);
				AddByte((byte)content);
			}
			else if (obj is Int32)
			{
				int content = (int)obj;

				EncodeHeader(LXI_USERDATA_INT32, 4);
				AddInt32(content);
			}
            else if (obj is UInt32)
            {
                uint content = (uint)obj;

                EncodeHeader(LXI_USERDATA_UINT32, 4);
                // Reinterprets the unsigned bits as signed so AddInt32 writes the same bit
                // pattern; uint.MaxValue goes out as FF FF FF FF.
                int icontent = BitConverter.ToInt32(BitConverter.GetBytes(content), 0);
                AddInt32(icontent);
            }
			else if (obj is Int16)
			{
				short content = (short)obj;

				EncodeHeader(LXI_USERDATA_INT16, 2);
				AddInt16(content);
			}
            else if (obj is UInt16)
            {
                ushort content = (ushort)obj;

                EncodeHeader(LXI_USERDATA_UINT16, 2);
                Int16 icontent = BitConverter.ToInt16(BitConverter.GetBytes(content), 0);
                AddInt16(icontent);
            }
			else if (obj is Int64)
			{
				long content = (long)obj;

				EncodeHeader(LXI_USERDATA_INT64, 8);
				AddInt64(content);
			}
            else if (obj is UInt64)
            {
                ulong content = (ulong)obj;

                EncodeHeader(LXI_USERDATA_UINT64, 8);
                long lcontent = BitConverter.ToInt64(BitConverter.GetBytes(content), 0);
                AddInt64(lcontent);
            }
			else if (obj is Boolean)
			{
				bool b = (bool)obj;

				EncodeHeader(LXI_USERDATA_CUSTOM_BOOLEAN, 1);  // These are 'lazy tight encoded', not packed 8 bits per byte
				if (b)
				{
					AddByte(1);
				}
				else
				{
					AddByte(0);
				}
			}
            else if (obj is Double)
            {
                double content = (double)obj;

                EncodeHeader(LXI_USERDATA_FLOAT64, 8);
                AddFloat64(content);
            }
			else if (obj is Single)
			{
				float content = (float)obj;

				EncodeHeader(LXI_USERDATA_FLOAT32, 4);
				AddFloat32(content);
			}
			else if (obj is DateTime)
			{
				DateTime newTime = (DateTime)obj;
				// A single date is sent as a timestamp when the peer allows fixed timestamps or
				// when it lies in the unfixed range; otherwise it is sent as a seconds string.
				if ((receivedFlags & FLAGS1_TIMESTAMP_FIXED) != 0
					|| ((newTime.CompareTo(minUnfixedDate) >= 0) && (newTime.CompareTo(maxUnfixedDate) <= 0)))
				{
					EncodeHeader(LXI_USERDATA_CUSTOM_TIMESTAMP_UTC, 12);
					AddTimeRepresentation(newTime);
				}
				else
				{
					String dtString = ConvertDateTime2String(newTime);
					// process as string
					EncodeString(dtString);
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		#endregion routines for reading the encoded data

		#region Encoders

        /// <summary>
        /// On a cache miss all loaded assemblies are scanned again, so a name that is never
        /// registered causes a full scan on each lookup.
        /// </summary>
        private object GetCodableFactoryByName(String codableName)
        {
            object r = null;
            if (!_codablesByName.TryGetValue(codableName, out r))
            {
                this.FindAllCodables();
                _codablesByName.TryGetValue(codableName, out r);
            }
            return r;
        }

        private object GetCodableFactoryByType(Type codableType)
        {
            object r = null;
            if (!_codablesByType.TryGetValue(codableType, out r))
            {
                this.FindAllCodables();
                _codablesByType.TryGetValue(codableType, out r);
            }
            return r;
        }

        /// <summary>
        /// Reads assembly-level CodableAttribute entries from every assembly loaded in the
        /// AppDomain and creates one factory per attribute. Each factory is indexed by codable name
        /// and by instance type, and a later entry overwrites an earlier one with the same key.
        /// </summary>
        private void FindAllCodables()
        {
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (CodableAttribute att in a.GetCustomAttributes(typeof(CodableAttribute), false))
                {
                    object mapFactoryObj = Activator.CreateInstance(att.CodableMapFactoryType);
                    _codablesByName[att.CodableName] = mapFactoryObj;
                    _codablesByType[att.CodableInstanceType] = mapFactoryObj;
                }
            }
        }

        /// <summary>
        /// Writes the name as a string record when given, then the value. The tests run in a fixed
        /// order: null, ArraySegment, arrays (before IList, which arrays also implement), IList,
        /// ArgMap, other dictionaries, then scalars, codable factories, enums by name, and finally
        /// an error string that is also logged.
        /// </summary>
        private void EncodeObject(String name, Object obj)
		{
			if (name != null)
			{
				EncodeString(name);
			}

            if (obj == null)
            {
                EncodeScalarType(obj);
            }
            else if (obj.GetType().IsGenericType && obj.GetType().GetGenericTypeDefinition() == typeof(System.ArraySegment<>))
            {
                // we need to get the property values reflectively...
                int c = (int)obj.GetType().GetProperty("Count").GetValue(obj, null);
                int o = (int)obj.GetType().GetProperty("Offset").GetValue(obj, null);
                Object a = obj.GetType().GetProperty("Array").GetValue(obj, null);

                // The segment's offset and count select the slice, so only that part of the
                // backing array is encoded.
                EncodeArrayType(a, o, c);
            }
			else if (obj.GetType().IsArray)
			{
				EncodeArrayType(obj, 0, ((Array) obj).Length);
			}
			else if (obj is System.Collections.IList)
			{
				EncodeList((System.Collections.IList)obj);
			}
            else if (obj is ArgMap)
            {
                EncodeArgMap((ArgMap)obj, null);
            }
            else if (obj is System.Collections.IDictionary)
            {
                EncodeMap((System.Collections.IDictionary)obj);
            }
			else
			{
				if (!EncodeScalarType(obj))
				{
                    Object r = GetCodableFactoryByType(obj.GetType());
                    if (r != null)
                    {
                        if (r is CodableMapFactory)
                        {
                            CodableMapFactory mapFactory = (CodableMapFactory)r;
                            ArgMap aa = mapFactory.Encode(obj);
                            this.EncodeArgMap(aa, mapFactory.CodableName);
                        }
                        else
                        {
                            EncodeString("Comm Fabric Internal Error: Unsupported type of Codable Factory: " + r.GetType().FullName);
                        }
                    }
                    else if (obj is Enum)
                    {
                        // Treat enums as strings....
                        EncodeScalarType(obj.ToString());
                    }
                    else
                    {
                        String asStr = "!Encoding error: Unknown type: " + obj.GetType().FullName + "!";
                        EncodeString(asStr);
                        log.Error(asStr);
                    }
				}
			}
		}
		#endregion Encoders

		#region Public API for encode/decode

		public Object Decode(System.IO.Stream input)
		{
			// Wraps the stream with the coder's own input buffer, which also serves single-byte
			// reads.
			return Decode(new LxiStreamWrapper(input, inputArrayBuf));
		}

		/// <summary>
		/// Expects one top-level registry or vector followed by the zero terminator, and throws if
		/// the terminator is missing. A top-level record of another type yields an error string as
		/// the result.
		/// </summary>
		public Object Decode(LxiByteStream input)
		{
			Object rslt = null;
			byte hdr;

			_input = input;
			// Resetting the depth counter makes each message start its nesting limit from zero.
			decodeLevel = 0;
			hdr = ReadLxiHeader();
			switch (hdr)
			{
				case LXI_USERDATA_CUSTOM_REGISTRY:
					rslt = ReadListItems(false, null);
					break;
				case LXI_USERDATA_CUSTOM_VECTOR:
					rslt = ReadListItems(true, null);
					break;
				default:
					rslt = "Comm Fabric Internal Error: Unsupported LXI type: " + Convert.ToString(hdr, CultureInfo.InvariantCulture);
					break;
			}
			hdr = ReadLxiHeader();
			if (hdr != 0 || lxiLength != 0)
			{
				throw new System.InvalidOperationException("Missing LXI termination bytes");
			}
			_input = null;
			return rslt;
		}

		public ArgMap DecodeToArgMap(byte[] data)
		{
			MemoryStream inStrm = new MemoryStream(data);
			return (ArgMap)Decode(inStrm);
		}

		/// <summary>
		/// Send the encoded form of the submitted data structure to the supplied
		/// output stream, sometimes you know what the overall encoded size is going to be.
		/// </summary>
		/// <param name="output"></param>
		/// <param name="messages"></param>
		public void Encode(System.IO.Stream output, Object messages)
		{
			// Wraps the stream with the coder's own output buffer.
			Encode(new LxiStreamWrapper(output, outputArrayBuf), messages);
		}

		/// <summary>
		/// Send the encoded form of the submitted data structure to the supplied
		/// output stream, sometimes you know what the overall encoded size is going to be.
		/// </summary>
		/// <param name="output"></param>
		/// <param name="messages"></param>
		public void Encode(LxiByteStream output, Object messages)
		{
			_output = output;
			// Until flags have come from the peer, each message starts with a byte-order record
			// announcing this side's array order.
			if (!hasReceivedFlags)
			{
				// first time we are sending to the client, tell it how we decode values
				AddInt16(1); AddByte(LXI_USERDATA_CUSTOM_LITTLE_ENDIAN_ARRAY); AddByte(dataArrayBigEndian ? (byte)0 : FLAGS1_LITTLE_ENDIAN_ARRAY);
			}
			// The flags record goes out while nothing has been decoded yet, or once the peer has
			// sent flags itself; it always offers FLAGS1_TIMESTAMP_FIXED.
			if (!hasDecodedMsg || hasReceivedFlags)
			{
				AddInt16(1); AddByte(LXI_USERDATA_CUSTOM_FLAGS); AddByte((byte)((dataArrayBigEndian ? 0 : FLAGS1_LITTLE_ENDIAN_ARRAY) | FLAGS1_TIMESTAMP_FIXED));
			}

			EncodeObject(null, messages);
			// The two zero bytes end the message and satisfy the terminator check in Decode.
			AddInt16(0);  // Final LXI stream is end

			_output = null;
		}

		/// <summary>
		/// Create a new array with the codable representation of this
		/// 
		/// </summary>
		/// <param name="messages"></param>
		/// <returns></returns>
		public byte[] Encode(Object messages)
		{
            // The whole message is built in memory and copied out as a byte array.
            System.IO.MemoryStream mOut = new System.IO.MemoryStream();
			Encode(mOut, messages);
			mOut.Seek(0, System.IO.SeekOrigin.Begin);
			return mOut.ToArray();
		}

		public static byte[] EncodeToBytes(Object messages)
		{
			// A fresh coder has no peer flags, so the output starts with both the byte-order and
			// flags records, and arrays are written little endian.
			LxiBinaryObjectCoder coder = new LxiBinaryObjectCoder();
			return coder.Encode(messages);
		}

		public static ArgMap ArgMapFromBytes(byte[] data)
		{
			// A fresh coder starts with little-endian arrays unless the data's own byte-order or
			// flags records say otherwise.
			LxiBinaryObjectCoder coder = new LxiBinaryObjectCoder();
			return coder.DecodeToArgMap(data);
		}

		#endregion Public API for encode/decode
		
		/// <summary>
		/// Adapts a Stream to LxiByteStream; single-byte reads go through the first byte of the
		/// supplied buffer, which is the coder's input or output scratch array.
		/// </summary>
		private class LxiStreamWrapper : LxiByteStream
		{
			Stream stream;
			private byte[] ioBuffer;
			public LxiStreamWrapper(Stream streamToWrap, byte[] buffer)
			{
				this.stream = streamToWrap;
				this.ioBuffer = buffer;
			}

			/// <summary>
			/// Read a butter full of data from the input stream, returning the number of bytes read
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			/// <returns></returns>
			public override int Read(byte[] buffer, int offset, int count)
			{
				// May return fewer bytes than asked for; InputRead loops until it has them all.
				return stream.Read(buffer, offset, count);
			}

			/// <summary>
			/// Write a butter full of data to the ouput stream, you need to make sure it all gets written
			/// </summary>
			/// <param name="buffer"></param>
			/// <param name="offset"></param>
			/// <param name="count"></param>
			public override void Write(byte[] buffer, int offset, int count)
			{
				stream.Write(buffer, offset, count);
			}

			/// <summary>
			/// Read one byte of data from the input stream, or -1 if no more data available.
			/// </summary>
			/// <returns></returns>
			public override int ReadByte()
			{
				if (stream.Read(ioBuffer, 0, 1) == 0)
				{
					return -1;
				}
				return ioBuffer[0];
			}

			/// <summary>
			/// Write one byte of data to the output stream.
			/// </summary>
			/// <param name="value"></param>
			public override void WriteByte(byte value)
			{
				stream.WriteByte(value);
			}

			/// <summary>
			/// Read count bytes into native memory, looping until all have arrived or the stream ends.
			/// </summary>
			public override unsafe int Read(byte* buffer, int count)
			{
				// Loops until count bytes have arrived, returning fewer only when the stream ends.
				int total = 0;
				while (total < count)
				{
					int n = stream.Read(new System.Span<byte>(buffer + total, count - total));
					if (n == 0)
						break;
					total += n;
				}
				return total;
			}

			/// <summary>
			/// Write count bytes from native memory to the output stream.
			/// </summary>
			public override unsafe void Write(byte* buffer, int count)
			{
				// Wraps the native memory in a span so the stream writes it directly.
				stream.Write(new System.ReadOnlySpan<byte>(buffer, count));
			}

			#region Native Methods

            private static class NativeMethods
            {
                [DllImport("libc.so", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
                public static extern unsafe void* memcpy(void* dest, void* src, int num);
            }
			#endregion
		}

		#region Class DoubleArray
 
		/// <summary>
		/// Holder for the double array that DoubleArrayPool decodes under the name array.
		/// </summary>
		internal class DoubleArray
        {
            public double[] Data { get; set; }

            public DoubleArray()
            {
                this.Data = null;
            }
        }

		#endregion

		#region Class DoublePool
		/// <summary>
		/// Codable factory that keeps one DoubleArray and one backing array, so repeated decodes of
		/// this codable type refill the same double array while its length does not change. Each
		/// Decode returns that same DoubleArray instance.
		/// </summary>
		internal class DoubleArrayPool : CodableMapFactory
        {
            #region Constants

            internal const String CodableNameConst = "kfTest.DoubleArray";
            #endregion

            private DoubleArray _da = new DoubleArray();
            
            public DoubleArrayPool()
            {
                base.CodableName = DoubleArrayPool.CodableNameConst;
            }

            public override object CreateObject(string keyName, Type objectType, int size)
            {
                // Returns null for every other name, the map itself included, so CreateObject
                // falls through to older factories.
                if (keyName != "array")
                    return null;
                // A new array is allocated only when none exists yet or its length differs from
                // the incoming count.
                if (_da.Data == null || _da.Data.Length != size)
                {
                    GC.Collect(); _da.Data = new double[size];
                }
                return _da.Data;
            }

            public override object Decode(ArgMap encodedMap)
            {
                // At this point, the 'create' above will already have created the array data...
                _da.Data = (double[])encodedMap["array"];
                return _da;
            }

            public override ArgMap Encode(object instance)
            {
                // Produces the map that EncodeArgMap writes after the type entry, with Data sent
                // as a double array under the name array.
                DoubleArray c = (DoubleArray)instance;
                ArgMap m = new ArgMap();
                m.Put("array", c.Data);
                return m;
            }
        }
		#endregion
    }
}
