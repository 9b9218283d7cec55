/*
 * Supplies the shared lookup tables and byte readers for SECS item encoding. It maps a format byte
 * to an ESecsItemType and to a one-bit type mask, maps an item type back to its format byte and
 * per-element size, and reads big-endian integers and floats from a byte buffer. The 64-entry
 * tables take a format value shifted right two bits as their index, while the 17-entry tables take
 * the enum's ordinal, so callers must use the matching index for each table.
 */
using System;

namespace PriteTix
{
	public static class CSecsCommon
	{
		public const int COUNT_MIN_MAX_IGNORE = -1;

		public static class ESType
		{
			public const byte EST_DATA = 0;
		}

		/// <summary>
		/// Ordinals run from ITEM_NONE = 0 to ITEM_U4 = 16, and the 17-entry tables below depend on
		/// this order, so inserting or reordering members shifts every lookup.
		/// </summary>
		public enum ESecsItemType { ITEM_NONE, ITEM_L, ITEM_BIN, ITEM_BOO, ITEM_A, ITEM_J, ITEM_W, ITEM_I8, ITEM_I1, ITEM_I2, ITEM_I4, ITEM_F8, ITEM_F4, ITEM_U8, ITEM_U1, ITEM_U2, ITEM_U4 };

		internal const byte FORMAT_L = 0;
		internal const byte FORMAT_BIN = 32;
		internal const byte FORMAT_BOO = 36;
		internal const byte FORMAT_A = 64;
		internal const byte FORMAT_J = 68;
		internal const byte FORMAT_W = 72;
		internal const byte FORMAT_I8 = 96;
		internal const byte FORMAT_I1 = 100;
		internal const byte FORMAT_I2 = 104;
		internal const byte FORMAT_I4 = 112;
		internal const byte FORMAT_F8 = 128;
		internal const byte FORMAT_F4 = 144;
		internal const byte FORMAT_U8 = 160;
		internal const byte FORMAT_U1 = 164;
		internal const byte FORMAT_U2 = 168;
		internal const byte FORMAT_U4 = 176;

		internal const uint MASK_ITEM_NONE = 0;
		/// <summary>
		/// Each mask is the single bit 1 &lt;&lt; (ordinal − 1), so ITEM_L (ordinal 1) is 1 and
		/// ITEM_U4 (ordinal 16) is 32768. Masks can be OR-ed into a set of types, and ITEM_NONE
		/// adds no bit.
		/// </summary>
		internal const uint MASK_ITEM_L = 1;
		internal const uint MASK_ITEM_BIN = 2;
		internal const uint MASK_ITEM_BOO = 4;
		internal const uint MASK_ITEM_A = 8;
		internal const uint MASK_ITEM_J = 16;
		internal const uint MASK_ITEM_W = 32;
		internal const uint MASK_ITEM_I8 = 64;
		internal const uint MASK_ITEM_I1 = 128;
		internal const uint MASK_ITEM_I2 = 256;
		internal const uint MASK_ITEM_I4 = 512;
		internal const uint MASK_ITEM_F8 = 1024;
		internal const uint MASK_ITEM_F4 = 2048;
		internal const uint MASK_ITEM_U8 = 4096;
		internal const uint MASK_ITEM_U1 = 8192;
		internal const uint MASK_ITEM_U2 = 16384;
		internal const uint MASK_ITEM_U4 = 32768;

		/// <summary>
		/// Indexed by format value &gt;&gt; 2, which covers 0..63, every index a byte can yield.
		/// Slots that no format uses, including all of 48–63, give ITEM_NONE. Example: FORMAT_I4 =
		/// 112, 112 &gt;&gt; 2 = 28, and entry 28 is ITEM_I4.
		/// </summary>
		internal static readonly ESecsItemType[] s_aeItemType = new ESecsItemType[64] {
			ESecsItemType.ITEM_L, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_BIN, ESecsItemType.ITEM_BOO, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_A, ESecsItemType.ITEM_J, ESecsItemType.ITEM_W, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_I8, ESecsItemType.ITEM_I1, ESecsItemType.ITEM_I2, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_I4, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_F8, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_F4, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_U8, ESecsItemType.ITEM_U1, ESecsItemType.ITEM_U2, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_U4, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE,
			ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE, ESecsItemType.ITEM_NONE
		};

		/// <summary>
		/// Uses the same slot layout as s_aeItemType but gives the type's bit mask. An unused slot
		/// gives 0, so a mask test against it never matches.
		/// </summary>
		internal static readonly uint[] s_aunItemMask = new uint[64] {
			MASK_ITEM_L, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_BIN, MASK_ITEM_BOO, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_A, MASK_ITEM_J, MASK_ITEM_W, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_I8, MASK_ITEM_I1, MASK_ITEM_I2, MASK_ITEM_NONE, MASK_ITEM_I4, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_F8, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_F4, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_U8, MASK_ITEM_U1, MASK_ITEM_U2, MASK_ITEM_NONE, MASK_ITEM_U4, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE,
			MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE, MASK_ITEM_NONE
		};

		/// <summary>
		/// Gives bytes per element, indexed by (int)ESecsItemType: ITEM_W (6) gives 2 and ITEM_I4
		/// (10) gives 4. The first two slots, ordinals ITEM_NONE and ITEM_L, both hold 0.
		/// </summary>
		internal static readonly byte[] s_abtLengthBytes = new byte[17] {
			0,				// ITME-L(LIST)
			0,				// N/A
			1,				// ITEM-BIN(BINARY)
			1,				// ITEM-BOO(BOOLEAN)
			1,				// ITEM-A(ASCII)
			1,				// ITEM-J(JIS-8)
			2,				// ITEM-W(Double Bytes)
			8,				// ITEM-I8(INTEGER 8 Bytes)
			1,				// ITEM-I1(INTEGER 1 Byte)
			2,				// ITEM-I2(INTEGER 2 Bytes)
			4,				// ITEM-I4(INTEGER 4 Bytes)
			8,				// ITEM-F8(Floating 8 Bytes)
			4,				// ITEM-F4(Floating 4 Bytes)
			8,				// ITEM-U8(Unsigned 8 Bytes)
			1,				// ITEM-U1(Unsigned 1 Byte)
			2,				// ITEM-U2(Unsigned 2 Bytes)
			4				// ITEM-U4(Unsigned 4 Bytes)
		};

		/// <summary>
		/// Reverses s_aeItemType, indexed by (int)ESecsItemType: ITEM_U2 (15) gives 168, and 168
		/// &gt;&gt; 2 = 42 leads back to ITEM_U2. The first two slots both hold 0.
		/// </summary>
		internal static readonly byte[] s_abtItemFormat = new byte[17] {
			FORMAT_L,		// ITME-L(LIST)
			0,				// N/A
			FORMAT_BIN,		// ITEM-BIN(BINARY)
			FORMAT_BOO,		// ITEM-BOO(BOOLEAN)
			FORMAT_A,		// ITEM-A(ASCII)
			FORMAT_J,		// ITEM-J(JIS-8)
			FORMAT_W,		// ITEM-W(Double Bytes)
			FORMAT_I8,		// ITEM-I8(INTEGER 8 Bytes)
			FORMAT_I1,		// ITEM-I1(INTEGER 1 Byte)
			FORMAT_I2,		// ITEM-I2(INTEGER 2 Bytes)
			FORMAT_I4,		// ITEM-I4(INTEGER 4 Bytes)
			FORMAT_F8,		// ITEM-F8(Floating 8 Bytes)
			FORMAT_F4,		// ITEM-F4(Floating 4 Bytes)
			FORMAT_U8,		// ITEM-U8(Unsigned 8 Bytes)
			FORMAT_U1,		// ITEM-U1(Unsigned 1 Byte)
			FORMAT_U2,		// ITEM-U2(Unsigned 2 Bytes)
			FORMAT_U4		// ITEM-U4(Unsigned 4 Bytes)
		};

		/// <summary>
		/// Reads eight bytes from nIndex as a big-endian unsigned value, with the first byte most
		/// significant, so 00 00 00 00 00 00 01 02 gives 258. Adding the shifted bytes equals
		/// OR-ing them because they never overlap. Nothing here guards the bounds or catches an
		/// exception, so fewer than eight bytes after nIndex throws IndexOutOfRangeException to the
		/// caller.
		/// </summary>
		internal static ulong SwapLong(ref byte[] pbData, int nIndex)
		{
			ulong ulRet = ((ulong)pbData[nIndex + 0] << 56) + ((ulong)pbData[nIndex + 1] << 48) + ((ulong)pbData[nIndex + 2] << 40) + ((ulong)pbData[nIndex + 3] << 32) + ((ulong)pbData[nIndex + 4] << 24) + ((ulong)pbData[nIndex + 5] << 16) + ((ulong)pbData[nIndex + 6] << 8) + pbData[nIndex + 7];

			return ulRet;
		}

		/// <summary>
		/// Reads four bytes big-endian under the same rules as SwapLong, so 00 00 01 00 gives 256.
		/// </summary>
		internal static uint SwapInt(ref byte[] pbData, int nIndex)
		{
			uint unRet = ((uint)pbData[nIndex + 0] << 24) + ((uint)pbData[nIndex + 1] << 16) + ((uint)pbData[nIndex + 2] << 8) + pbData[nIndex + 3];

			return unRet;
		}

		internal static ushort SwapShort(ref byte[] pbData, int nIndex)
		{
			// The shifts are done in int and the sum is cast back, so FF FE gives 65534.
			ushort usRet = (ushort)((pbData[nIndex + 0] << 8) + pbData[nIndex + 1]);

			return usRet;
		}

		/// <summary>
		/// Copies the eight bytes in reverse into a scratch array and decodes it with BitConverter,
		/// which reads in host byte order, so big-endian input decodes correctly on a little-endian
		/// host.
		/// </summary>
		internal static double SwapDouble(ref byte[] pbData, int nIndex)
		{
			double fltRet = 0.0;

			try
			{
				byte[] abtData = new byte[8];

				abtData[0] = pbData[nIndex + 7];
				abtData[1] = pbData[nIndex + 6];
				abtData[2] = pbData[nIndex + 5];
				abtData[3] = pbData[nIndex + 4];
				abtData[4] = pbData[nIndex + 3];
				abtData[5] = pbData[nIndex + 2];
				abtData[6] = pbData[nIndex + 1];
				abtData[7] = pbData[nIndex + 0];

				fltRet = BitConverter.ToDouble(abtData, 0);
			}
			catch (Exception ex)
			{
				// An out-of-range index is logged and yields 0.0, so a caller cannot tell a failed
				// read from a stored zero.
				CDebugLog.EntryExceptionLog(ex);
				fltRet = 0.0;
			}

			return fltRet;
		}

		/// <summary>
		/// Works like SwapDouble on four bytes, decoding with BitConverter.ToSingle and returning
		/// 0.0f after logging if the bytes are out of range.
		/// </summary>
		internal static float SwapFloat(ref byte[] pbData, int nIndex)
		{
			float fltRet = 0.0f;

			try
			{
				byte[] abtData = new byte[4];

				abtData[0] = pbData[nIndex + 3];
				abtData[1] = pbData[nIndex + 2];
				abtData[2] = pbData[nIndex + 1];
				abtData[3] = pbData[nIndex + 0];

				fltRet = BitConverter.ToSingle(abtData, 0);
			}
			catch (Exception ex)
			{
				CDebugLog.EntryExceptionLog(ex);
				fltRet = 0.0f;
			}

			return fltRet;
		}
	}
}
