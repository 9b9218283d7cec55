/*
 * Buffers event records in a fixed-size circular array so producer threads can hand them to a
 * consumer that waits with a timeout. Every Add method builds one record with its EEvent code and
 * passes it to AddEvent, which stores it under a lock and sets an auto-reset event. GetEvent waits
 * on that event, removes the oldest record, and sets the event again while records remain, so each
 * waiting call can take one. Records come out in the order they were added.
 */
using System;
using System.Threading;

namespace PriteTix
{
    /// <summary>
    /// イベント受信 コールバック (UIMT内部用)
    /// </summary>
    class CUIMTEventBox
    {
        private AutoResetEvent m_cEvent;            // イベント通知用 AutoResetEvent
        private object m_cLock;                     // m_puEventList のロック用

        private CUIMTEvent.UUIMTEvent[] m_puEventList;    // イベント保存キュー
        /// <summary>
        /// Fixed at construction. AddEvent refuses new records once m_nCount reaches it.
        /// </summary>
        private Int32 m_nMaxCount;                  // m_puEventList[] の数
        private Int32 m_nCount;                     // m_puEventList[] に存在する数
        private Int32 m_nReadIndex;                 // m_puEventList[] の次 Read index
        /// <summary>
        /// Both indices wrap to 0 at m_nMaxCount. With capacity 3, writes go to slots 0, 1 and 2,
        /// then back to 0.
        /// </summary>
        private Int32 m_nWriteIndex;                // m_puEventList[] の次 Write index

        /// <summary>
        /// コンストラクタ (UIMT内部用)
        /// </summary>
        /// <param name="nMaxCount">イベントバッファの最大数</param>
        internal CUIMTEventBox(Int32 nMaxCount)
        {
            m_cEvent = new AutoResetEvent(false);
            m_cLock = new object();

            // A capacity of 0 makes every AddEvent fail, since the count check never passes.
            m_puEventList = new CUIMTEvent.UUIMTEvent[nMaxCount];
            m_nMaxCount = nMaxCount;
            m_nCount = 0;
            m_nReadIndex = 0;
            m_nWriteIndex = 0;
        }

        /// <summary>
        /// バッファ全部をキャンセル (UIMT内部用)
        /// </summary>
        internal void Clear()
        {
            //ロック(イベント情報アクセス関連)
            lock (m_cLock)
            {
                //値初期化
                m_nCount = 0;
                // Pending records are discarded by moving the indices back. Resetting the event
                // keeps the next GetEvent from waking for an empty buffer.
                m_nReadIndex = 0;
                m_nWriteIndex = 0;
                //イベントを元に戻す
                m_cEvent.Reset();
            }
        }

        /// <summary>
        /// 受信イベントを追加 (UIMT内部用)
        /// </summary>
        /// <param name="uEvent">受信イベント</param>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddEvent(CUIMTEvent.UUIMTEvent uEvent)
        {
            // When the buffer is full the record is dropped and false is returned; nothing is
            // overwritten.
            bool bRes = false;
            //ロック（「制限用」変数はイベント受信の２重処理などの制御用として使用する）
            lock (m_cLock)
            {
                //個数判定
                if (m_nCount < m_nMaxCount)
                {
                    //イベント情報保存
                    m_puEventList[m_nWriteIndex++] = uEvent;
                    if (m_nWriteIndex >= m_nMaxCount)
                    {
                        m_nWriteIndex = 0;
                    }
                    m_nCount++;

                    //イベント情報通知用
                    m_cEvent.Set();

                    bRes = true;
                }
            }
            return bRes;
        }

        /// <summary>
        /// 終了イベントを追加 (UIMT内部用)
        /// </summary>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddEndEvent()
        {
            CUIMTEvent.UUIMTEvent uEvent = new CUIMTEvent.UUIMTEvent();

            // The end record has no payload beyond its code.
            uEvent.eEventCode = CUIMTEvent.EEvent.EUIMTEventEndEvent;

            return AddEvent(uEvent);
        }

        /// <summary>
        /// 接続イベント (UIMT内部用)
        /// </summary>
        /// <param name="nHostID">Host ID</param>
        /// <param name="nHostPort">Host Port</param>
        /// <param name="unHostIP">Host IP</param>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddConnectedEvent(Int32 nHostID, Int32 nHostPort, UInt32 unHostIP)
        {
            CUIMTEvent.SConneceted uConnected = new CUIMTEvent.SConneceted();

            uConnected.eEventCode = CUIMTEvent.EEvent.EUIMTEventConnected;
            uConnected.nHostID = nHostID;
            uConnected.nHostPort = nHostPort;
            uConnected.unHostIP = unHostIP;

            return AddEvent(uConnected);
        }

        /// <summary>
        /// 切断イベント (UIMT内部用)
        /// </summary>
        /// <param name="nHostID">Host ID</param>
        /// <param name="nHostPort">Host Port</param>
        /// <param name="unHostIP">Host IP</param>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddDisconnectedEvent(Int32 nHostID, Int32 nHostPort, UInt32 unHostIP, bool bSuccess)
        {
            CUIMTEvent.SDisconnected uDisconnected = new CUIMTEvent.SDisconnected();

            uDisconnected.eEventCode = CUIMTEvent.EEvent.EUIMTEventDisconnected;
            uDisconnected.nHostID = nHostID;
            uDisconnected.nHostPort = nHostPort;
            uDisconnected.unHostIP = unHostIP;
            uDisconnected.bSuccess = bSuccess;

            return AddEvent(uDisconnected);
        }


        /// <summary>
        /// 受信イベント (UIMT内部用)
        /// </summary>
        /// <param name="nHostID">Host ID</param>
        /// <param name="abData">受信Data配列</param>
        /// <param name="unDataSize">受信Dataのサイズ</param>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddReceivedEvent(Int32 nHostID, ref Byte[] abData, UInt32 unDataSize)
        {
            CUIMTEvent.SReceived uReceived = new CUIMTEvent.SReceived();

            uReceived.eEventCode = CUIMTEvent.EEvent.EUIMTEventReceived;
            uReceived.nHostID = nHostID;
            // The record keeps the caller's array rather than a copy, so later changes to that
            // array are visible when the record is read.
            uReceived.abData = abData;
            uReceived.unDataSize = unDataSize;

            return AddEvent(uReceived);
        }

        /// <summary>
        /// 送信完了イベント (UIMT内部用)
        /// </summary>
        /// <param name="nHostID">Host ID</param>
        /// <param name="abData">送信完了Data配列</param>
        /// <param name="unDataSize">送信Dataのサイズ</param>
        /// <param name="unMsgID">メッセージID</param>
        /// <param name="bSuccess">送信成功失敗</param>
        /// <returns>true=成功, false=失敗</returns>
        internal bool AddSendCompletedEvent(Int32 nHostID, ref Byte[] abData, UInt32 unDataSize, UInt32 unMsgID, bool bSuccess)
        {
            CUIMTEvent.SSendCompleted uSendCompleted = new CUIMTEvent.SSendCompleted();

            uSendCompleted.eEventCode = CUIMTEvent.EEvent.EUIMTEventSendCompleted;
            uSendCompleted.nHostID = nHostID;
            uSendCompleted.abData = abData;
            uSendCompleted.unDataSize = unDataSize;
            uSendCompleted.unMsgID = unMsgID;
            uSendCompleted.bSuccess = bSuccess;

            return AddEvent(uSendCompleted);
        }

        // UIMT内部用
        internal bool GetEvent(ref CUIMTEvent.UUIMTEvent uEvent, Int32 nTimeoutMS)
        {
            bool bRes = false;

            try
            {
                // Returns false on timeout. A timeout of -1 (Timeout.Infinite) waits without
                // limit.
                if (m_cEvent.WaitOne(nTimeoutMS))
                {
                    //ロック(イベント情報アクセス関連)
                    lock (m_cLock)
                    {
                        // If another call has emptied the buffer after the wake, nothing is taken
                        // and false is returned.
                        if (m_nCount > 0)
                        {
                            //キューの先頭にある要素を取得
                            uEvent = m_puEventList[m_nReadIndex];
                            // The slot is cleared so the buffer does not keep a reference to the
                            // returned record.
                            m_puEventList[m_nReadIndex++] = null;

                            if (m_nReadIndex >= m_nMaxCount)
                            {
                                m_nReadIndex = 0;
                            }

                            // This wake consumed the auto-reset signal, so the event is set again
                            // while records remain. Without that, a second waiter would block with
                            // records still queued.
                            m_nCount--;
                            if (m_nCount == 0)
                            {
                                // When empty, both indices go back to 0, matching the state after
                                // construction.
                                m_nReadIndex = 0;
                                m_nWriteIndex = 0;
                            }
                            else
                            {
                                //その他のイベントデータがあるのでイベントを通知する
                                m_cEvent.Set();
                            }

                            bRes = true;
                        }
                    }
                }
            }
            catch (Exception aex)
            {
                // Exceptions, for example from a disposed event, are logged and reported as false
                // rather than thrown.
                CDebugLog.EntryExceptionLog(aex, "");
                bRes = false;
            }
            return bRes;
        }
    }
}
