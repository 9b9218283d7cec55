/*
 * Wraps a 14-byte message prefix and exposes its fields as properties that read and write the
 * bytes in place. The layout is a 4-byte big-endian length at offsets 0–3, then a 10-byte header
 * holding the device ID, the stream with a wait flag in its top bit, the function, two type bytes
 * and 4 system bytes. No copy is kept, so every setter changes the array the object was built on,
 * and ShowHeaderByte hands back that same array.
 */
namespace PriteTix
{
    public class CSecsHead
    {
        /// <summary>
        /// Counts only the header bytes at offsets 4–13; the backing array is 4 bytes longer
        /// because of the leading length field.
        /// </summary>
        public const int SECS_HEADER_LENGTH = 10;

        protected byte[] m_abtMsgData;

        public CSecsHead()
        {
            m_abtMsgData = new byte[14];
        }

        /// <summary>
        /// Uses the caller's array as the backing store without copying it; the array must hold at
        /// least 14 bytes, or property access throws IndexOutOfRangeException.
        /// </summary>
        public CSecsHead(byte[] abtMsgData)
        {
            m_abtMsgData = abtMsgData;
        }

        public uint Length
        {
            get { return (
                ((uint)m_abtMsgData[0] << 24) |
                ((uint)m_abtMsgData[1] << 16) |
                ((uint)m_abtMsgData[2] << 8) |
                m_abtMsgData[3]);
            }

            set
            {
                m_abtMsgData[0] = (byte)((value >> 24) & 0xFF);
                m_abtMsgData[1] = (byte)((value >> 16) & 0xFF);
                m_abtMsgData[2] = (byte)((value >> 8) & 0xFF);
                m_abtMsgData[3] = (byte)((value) & 0xFF);
            }
        }

        public ushort DeviceID
        {
            get
            {
                return (ushort)((m_abtMsgData[4] << 8) + m_abtMsgData[5]);
            }

            set
            {
                m_abtMsgData[4] = (byte)((value >> 8) & 0xFF);
                m_abtMsgData[5] = (byte)((value) & 0xFF);
            }
        }

        /// <summary>
        /// Stream shares byte 6 with WaitBit: the low 7 bits are the stream and bit 7 is the wait
        /// flag. The setter keeps bit 7, so with byte 6 at 0x81, setting Stream to 5 gives 0x85. A
        /// value above 127 loses its top bit.
        /// </summary>
        public byte Stream
        {
            get
            {
                return (byte)(m_abtMsgData[6] & 0x7F);
            }

            set
            {
                m_abtMsgData[6] = (byte)((m_abtMsgData[6] & 0x80) | (value & 0x7F));
            }
        }

        public bool WaitBit
        {
            get
            {
                return ((m_abtMsgData[6] & 0x80) == 0x80) ? true : false;
            }

            set
            {
                if (value == true)
                {
                    m_abtMsgData[6] |= 0x80;
                }
                else
                {
                    m_abtMsgData[6] &= 0x7F;
                }
            }
        }

        public byte Function
        {
            get
            {
                return m_abtMsgData[7];
            }
            set
            {
                m_abtMsgData[7] = value;
            }
        }

        public byte PType
        {
            get
            {
                return m_abtMsgData[8];
            }
            set
            {
                m_abtMsgData[8] = value;
            }
        }

        public byte SType
        {
            get
            {
                return m_abtMsgData[9];
            }
            set
            {
                m_abtMsgData[9] = value;
            }
        }

        public uint SysBytes
        {
            get
            {
                return (
                    ((uint)m_abtMsgData[10] << 24) |
                    ((uint)m_abtMsgData[11] << 16) |
                    ((uint)m_abtMsgData[12] << 8) |
                    m_abtMsgData[13]);
            }

            set
            {
                m_abtMsgData[10] = (byte)((value >> 24) & 0xFF);
                m_abtMsgData[11] = (byte)((value >> 16) & 0xFF);
                m_abtMsgData[12] = (byte)((value >> 8) & 0xFF);
                m_abtMsgData[13] = (byte)((value) & 0xFF);
            }
        }

        public byte[] ShowHeaderByte()
        {
            return m_abtMsgData;
        }

        public string GetStreamFunction()
        {
            return string.Format("S{0}F{1}", Stream, Function);
        }
    }
}
