/*
 * Wraps a byte array whose first 16 bytes hold a packet header and gives typed access to its
 * fields. Byte 0 is the protocol ID, byte 1 a reserved zero, bytes 2–3 the control flags, 4–7 the
 * session ID, 8–9 the sequence number, 10–11 the acknowledge number, and 12–15 an option field
 * read either as one 32-bit size or as MSS then MSN. All multi-byte fields are little-endian.
 * CheckPacket and CheckSYNPacket validate a received buffer, and the IsCtrl methods test single
 * flag bits.
 */
namespace PriteTix
{
	internal class CUIMTPacket
	{
		private const byte PROTOCOL_ID = 0xd1;
		internal const byte CUIMT_HEADER_SIZE = 16;
		/// <summary>
		/// Each flag is a single bit and flags can be combined; CheckPacket decides which
		/// combinations are accepted.
		/// </summary>
		internal const ushort SYN = 0x0001;
		internal const ushort ACK = 0x0002;
		internal const ushort DAT = 0x0004;
		internal const ushort MST = 0x0008;
		internal const ushort MEN = 0x0010;
		internal const ushort FIN = 0x0020;
		internal const ushort RST = 0x0040;
		internal const ushort TST = 0x0080;
		internal const ushort PMS = 0x0100;

		private byte[] m_btData;

		internal CUIMTPacket()
		{
			m_btData = new byte[CUIMT_HEADER_SIZE];
		}

		/// <summary>
		/// Keeps the caller's array by reference, so setter writes change that array and
		/// ShowRawData returns the same instance. The default constructor allocates a header-only
		/// buffer instead.
		/// </summary>
		internal CUIMTPacket(byte[] abtData)
		{
			m_btData = abtData;
		}

		internal byte Reserved
		{
			set
			{
				m_btData[1] = value;
			}
		}

		internal ushort CtrlFlags
		{
			get
			{
				return (ushort)(m_btData[2] | (m_btData[3] << 8));
			}

			set
			{
				m_btData[2] = (byte)(value & 0xff);
				m_btData[3] = (byte)((value >> 8) & 0xff);
			}
		}

		internal ushort SeqNo
		{
			get
			{
				return (ushort)(m_btData[8] | (m_btData[9] << 8));
			}

			set
			{
				m_btData[8] = (byte)(value & 0xff);
				m_btData[9] = (byte)((value >> 8) & 0xff);
			}
		}

		internal ushort AckNo
		{
			get
			{
				return (ushort)(m_btData[10] | (m_btData[11] << 8));
			}

			set
			{
				m_btData[10] = (byte)(value & 0xff);
				m_btData[11] = (byte)((value >> 8) & 0xff);
			}
		}

		internal uint SessionID
		{
			get
			{
				return (uint)(m_btData[4] | (m_btData[5] << 8) | (m_btData[6] << 16) | (m_btData[7] << 24));
			}

			set
			{
				m_btData[4] = (byte)(value & 0xff);
				m_btData[5] = (byte)((value >> 8) & 0xff);
				m_btData[6] = (byte)((value >> 16) & 0xff);
				m_btData[7] = (byte)((value >> 24) & 0xff);
			}
		}

		internal void SetProtocolID()
		{
			m_btData[0] = PROTOCOL_ID;
		}

		/// <summary>
		/// The option bytes overlap: a size written with SetOptionMsgSize replaces MSS and MSN, and
		/// reading MSS afterwards returns the size's low 16 bits.
		/// </summary>
		internal uint GetOptionMsgSize()
		{
			return (uint)(m_btData[12] | (m_btData[13] << 8) | (m_btData[14] << 16) | (m_btData[15] << 24));
		}

		internal ushort GetOptionMSS()
		{
			return (ushort)(m_btData[12] | (m_btData[13] << 8));
		}

		internal ushort GetOptionMSN()
		{
			return (ushort)(m_btData[14] | (m_btData[15] << 8));
		}

		internal void SetOptionMsgSize(uint unSize)
		{
			m_btData[12] = (byte)(unSize & 0xff);
			m_btData[13] = (byte)((unSize >> 8) & 0xff);
			m_btData[14] = (byte)((unSize >> 16) & 0xff);
			m_btData[15] = (byte)((unSize >> 24) & 0xff);
		}

		internal void SetOptionMSS(ushort usMSS)
		{
			m_btData[12] = (byte)(usMSS & 0xff);
			m_btData[13] = (byte)((usMSS >> 8) & 0xff);
		}

		internal void SetOptionMSN(ushort usMSN)
		{
			m_btData[14] = (byte)(usMSN & 0xff);
			m_btData[15] = (byte)((usMSN >> 8) & 0xff);
		}

		internal void SetOptionZero()
		{
			m_btData[12] = 0;
			m_btData[13] = 0;
			m_btData[14] = 0;
			m_btData[15] = 0;
		}

		internal bool CheckSYNPacket()
		{
			// Accepts only a bare 16-byte header with zero sequence and acknowledge numbers and a
			// nonzero MSS and MSN; the flags are not checked here.
			if ((m_btData.Length == CUIMT_HEADER_SIZE) && (SeqNo == 0) && (AckNo == 0) && (GetOptionMSS() > 0) && (GetOptionMSN() > 0))
				return true;
			else
				return false;
		}

		internal bool CheckPacket()
		{
			bool bRet = false;

			if ((m_btData.Length >= CUIMT_HEADER_SIZE) && (m_btData[0] == PROTOCOL_ID) && (m_btData[1] == 0x00))
			{
				// Because && binds tighter than ||, the accepted flag sets are: ACK alone; DAT and
				// ACK both set, optionally with MST or MEN, and nothing else; SYN alone; or ACK
				// paired with exactly one of SYN, FIN, TST, PMS and RST. Example: 0x0006 passes,
				// and 0x0004 (DAT without ACK) fails.
				if ((CtrlFlags == ACK) ||
					((0 == (CtrlFlags & ~(DAT | ACK | MST | MEN))) && (DAT == (CtrlFlags & DAT)) && (ACK == (CtrlFlags & ACK)) || (SYN == CtrlFlags) || ((ACK | SYN) == CtrlFlags) || ((FIN | ACK) == CtrlFlags) || ((TST | ACK) == CtrlFlags) || ((PMS | ACK) == CtrlFlags) || ((RST | ACK) == CtrlFlags)))
				{
					bRet = true;
				}
			}

			return bRet;
		}

		/// <summary>
		/// Each IsCtrl method tests one bit and ignores the rest, so a SYN|ACK packet is true for
		/// both IsCtrlSYN and IsCtrlACK.
		/// </summary>
		internal bool IsCtrlSYN()
		{
			if (0 == (CtrlFlags & SYN))
				return false;
			else
				return true;
		}

		internal bool IsCtrlACK()
		{
			if (0 == (CtrlFlags & ACK))
				return false;
			else
				return true;
		}

		internal bool IsCtrlDAT()
		{
			if (0 == (CtrlFlags & DAT))
				return false;
			else
				return true;
		}

		internal bool IsCtrlMST()
		{
			if (0 == (CtrlFlags & MST))
				return false;
			else
				return true;
		}

		internal bool IsCtrlMEN()
		{
			if (0 == (CtrlFlags & MEN))
				return false;
			else
				return true;
		}

		internal bool IsCtrlFIN()
		{
			if (0 == (CtrlFlags & FIN))
				return false;
			else
				return true;
		}

		internal bool IsCtrlRST()
		{
			if (0 == (CtrlFlags & RST))
				return false;
			else
				return true;
		}

		internal bool IsCtrlTST()
		{
			if (0 == (CtrlFlags & TST))
				return false;
			else
				return true;
		}

		internal bool IsCtrlPMS()
		{
			if (0 == (CtrlFlags & PMS))
				return false;
			else
				return true;
		}

		internal byte[] ShowRawData()
		{
			return m_btData;
		}

	}
}
