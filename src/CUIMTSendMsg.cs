/*
 * Keeps the outgoing messages of one session: a fixed-size ring of CItem slots holds queued
 * copies, and a single in-flight slot holds the message currently being sent. The expected order
 * is AddMsg to queue, LoadMsg to move the oldest queued message into the in-flight slot, GetPacket
 * repeatedly to cut it into segments, and TakeMsg to hand it back when finished. IsLoaded tells
 * whether the in-flight slot is occupied, and Clear drops everything and rewinds both ring
 * indices.
 */
using System;

namespace PriteTix
{
    /*
     CUIMTSendMsgクラスは、送信メッセージを管理しています。
     送信可能なメッセージ数分の要求を一時的に蓄えるキュー管理様の構造になっています。
     */
    internal class CUIMTSendMsg
    {
        //送信メッセージ管理情報
        private class CItem
        {
            /// <summary>
            /// Each slot owns its own copy of the bytes, so the caller may reuse its array after
            /// AddMsg returns.
            /// </summary>
            private byte[] m_abtMsgData;
            private uint m_unMsgID;

            internal CItem()
            {
                m_abtMsgData = null;
                m_unMsgID = 0;
            }

            internal bool SetData(ref byte[] abtData, uint unMsgID)
            {
                m_abtMsgData = new byte[abtData.Length];
                if (m_abtMsgData != null) {
                    abtData.CopyTo(m_abtMsgData, 0);
                    m_unMsgID = unMsgID;
                } else {
                    m_abtMsgData = null;
                }
                return (m_abtMsgData != null);
            }

            /// <summary>
            /// Handing the array out also empties the slot, so the ring no longer references a
            /// message once it has been loaded.
            /// </summary>
            internal byte[] TakeData(out uint unMsgID)
            {
                byte[] abtData;
                abtData = m_abtMsgData;
                unMsgID = m_unMsgID;
                m_abtMsgData = null;
                m_unMsgID = 0;
                return abtData;
            }
        }

        //送信メッセージ管理情報のリスト
        private CItem[] m_abtMsgList;
        //送信メッセージの最大数
        private int m_nMaxCount;
        //現在の格納数
        private int m_nCount;
        //読み出しインデックス
        private int m_nReadIndex;
        //書き込みインデックス
        private int m_nWriteIndex;

        //送信中メッセージ
        private byte[] m_abtMsgData;
        //送信中メッセージID
        private uint m_unMsgID;

        /// <summary>
        /// Every slot is created up front, so the capacity is fixed for the object's life and
        /// AddMsg never allocates a slot.
        /// </summary>
        internal CUIMTSendMsg(int nMaxCount)
        {
            m_abtMsgList = new CItem[nMaxCount];
            for(int i = 0; i < nMaxCount; i++) {
                m_abtMsgList[i] = new CItem();
            }
            m_nMaxCount = nMaxCount;
            m_nCount = 0;
            m_nReadIndex = 0;
            m_nWriteIndex = 0;
            m_abtMsgData = null;
            m_unMsgID = 0;
        }

        //送信メッセージの追加
        internal bool AddMsg(ref byte[] abtData, uint unMsgID)
        {
            // A full ring is refused before any slot is touched; with a capacity of 256, the 257th
            // AddMsg without an intervening LoadMsg returns false.
            if (m_nCount < m_nMaxCount && m_abtMsgList[m_nWriteIndex].SetData(ref abtData, unMsgID)) {
                m_nCount++;
                m_nWriteIndex++;
                if (m_nWriteIndex >= m_nMaxCount) {
                    m_nWriteIndex = 0;
                }
                return true;
            }
            return false;
        }

        //読み出しキューから送信中メッセージへ
        internal bool LoadMsg()
        {
            if (m_nCount > 0) {
                // Overwrites whatever is in the in-flight slot, so callers load only when IsLoaded
                // is false, or right after TakeMsg.
                m_abtMsgData = m_abtMsgList[m_nReadIndex].TakeData(out m_unMsgID);
                m_nCount--;
                m_nReadIndex++;
                if(m_nReadIndex >= m_nMaxCount) {
                    m_nReadIndex = 0;
                }
                return true;
            }
            return false;
        }

        //送信中メッセージの取りだし
        internal byte[] TakeMsg(out uint unMsgID)
        {
            byte[] abtData;
            abtData = m_abtMsgData;
            unMsgID = m_unMsgID;
            m_abtMsgData = null;
            m_unMsgID = 0;
            return abtData;
        }

        //管理キューの初期化
        internal void Clear()
        {
            for(int i = 0; i < m_nCount; i++) {
                // Walks only the occupied slots starting at the read index and replaces each with
                // an empty item, releasing the queued data before both indices are rewound to 0.
                m_abtMsgList[m_nReadIndex] = new CItem();
                m_nReadIndex++;
                if(m_nReadIndex >= m_nMaxCount) {
                    m_nReadIndex = 0;
                }
            }
            m_nCount = 0;
            m_nReadIndex = 0;
            m_nWriteIndex = 0;
            if (m_abtMsgData != null) {
                m_abtMsgData = null;
                m_unMsgID = 0;
            }
        }

        //送信中かを返却します。
        internal bool IsLoaded()
        {
            return (m_abtMsgData != null);
        }

        //送信中メッセージのサイズを返却します。
        internal uint GetMsgSize()
        {
            // Requires a loaded message; with none loaded the null array makes this throw.
            return (uint)m_abtMsgData.Length;
        }

        //送信中メッセージのIDを返却します。
        internal uint GetMsgID()
        {
            return m_unMsgID;
        }

        //送信パケットを返却します。
        internal byte[] GetPacket(uint unOffset, ushort usMSS)
        {
            // Returns null when nothing is loaded, when the offset is at or past the end of the
            // message, or when the MSS is 0.
            if (m_abtMsgData == null || unOffset >= m_abtMsgData.Length || usMSS == 0) {
                return null;
            }
            uint unMsgSize;
            // The payload is the rest of the message capped at the MSS: for a 3000-byte message
            // and MSS 1400, offsets 0, 1400 and 2800 give 1400, 1400 and 200 bytes.
            unMsgSize = (uint)m_abtMsgData.Length - unOffset;
            if(unMsgSize > usMSS) {
                unMsgSize = usMSS;
            }
            // The header bytes at the front are left zero for the caller to fill in; only the
            // payload is copied.
            byte[] abtData = new byte[CUIMTPacket.CUIMT_HEADER_SIZE + unMsgSize];
            Array.Copy(m_abtMsgData, unOffset, abtData, CUIMTPacket.CUIMT_HEADER_SIZE, unMsgSize);
            return abtData;
        }
    }
}
