/*
 * Defines the event records passed from the communication side to an event consumer, each carrying
 * an EEvent code plus host and data details. Also holds the port's timing and retry settings. The
 * three timer setters accept only positive values and signal an optional AutoResetEvent when a
 * value actually changes, so a thread waiting on that event can pick up the new timing. The retry
 * count accepts 0 and signals nothing.
 */
using System;
using System.Threading;

namespace PriteTix
{
    /// <summary>
    /// イベント情報
    /// </summary>
    class CUIMTEvent
    {
        /// <summary>
        /// イベントコード
        /// </summary>
        internal enum EEvent
        {
            /// <summary>
            /// Connected is 1 and the next three follow as 2, 3 and 4. The two internal codes use
            /// the separate values 1000 and 9000.
            /// </summary>
            EUIMTEventConnected = 1,    // 接続
            EUIMTEventDisconnected,     // 切断
            EUIMTEventReceived,         // 受信
            EUIMTEventSendCompleted,    // 送信完了
            EUIMTEventEndEvent = 1000,  // イベント終了 (UIMT内部用)
            EUIMTEventNotOpened = 9000,   // ポート未Open (UIMT内部用)
        }

        /// <summary>
        /// イベント ベースクラス (UIMT内部用)
        /// </summary>
        internal class UUIMTEvent
        {
            /// <summary>
            /// Set by the CUIMTEventBox Add methods to match the derived record type.
            /// </summary>
            internal EEvent eEventCode;
        }

        /// <summary>
        /// 接続イベント情報 (UIMT内部用)
        /// </summary>
        internal class SConneceted : UUIMTEvent
        {
            internal Int32 nHostID;                       //Host ID
            internal Int32 nHostPort;
            internal UInt32 unHostIP;
        }

        /// <summary>
        /// 切断イベント情報 (UIMT内部用)
        /// </summary>
        internal class SDisconnected : UUIMTEvent
        {
            internal Int32 nHostID;                      //Host ID
            internal Int32 nHostPort;
            internal UInt32 unHostIP;
            internal bool bSuccess;
        }

        /// <summary>
        /// 受信イベント情報 (UIMT内部用)
        /// </summary>
        internal class SReceived : UUIMTEvent
        {
            internal Int32 nHostID;                       //Host ID
            internal Byte[] abData;
            internal UInt32 unDataSize;
        }

        /// <summary>
        /// 送信完了イベント情報 (UIMT内部用)
        /// </summary>
        internal class SSendCompleted : UUIMTEvent
        {
            internal Int32 nHostID;                       //Host ID
            internal Byte[] abData;
            internal UInt32 unDataSize;
            internal UInt32 unMsgID;
            internal bool bSuccess;
        }
    }


    /// <summary>
    /// ポート コントロールパラメタ (UIMT内部用)
    /// </summary>
    class CUIMTParam : IDisposable
    {
        private const int N_ACK_RESPONSE_TIMEOUT = 1000;    // ACK (応答) タイムアウト時間
        private const int N_RETRY_COUNT = 3;    //リトライ回数
        private const int N_RECONNECTION_TIMER = 5000; //再接続タイマー
        private const int N_LINKTEST_TIMER = 60000; //リンクテストタイマー

        /// <summary>
        /// Supplied by the owner through EventEnable. This class never creates or disposes it.
        /// </summary>
        private AutoResetEvent m_cEvent;                     // イベントを受け取る AutoResetEvent

        private int m_nResponseTimeout;             // ACK(応答) タイムアウト時間 (msec)
        private int m_nLinktestTime;                //リンクテスト応答なし時間
        private int m_nReconnectionTime;            //再接続までの待ち時間
        private int m_nRetryCount;                  //送信リトライ回数


        internal CUIMTParam()
        {
            m_cEvent = null;
            // Defaults: 1000 ms response timeout, 60000 ms link test, 5000 ms reconnection and 3
            // retries.
            m_nResponseTimeout = N_ACK_RESPONSE_TIMEOUT;
            m_nLinktestTime = N_LINKTEST_TIMER;
            m_nReconnectionTime = N_RECONNECTION_TIMER;
            m_nRetryCount = N_RETRY_COUNT;
        }

        /// <summary>
        /// 後片付け処理 (UIMT内部用)
        /// </summary>
        public void Dispose()
        {
            // Only drops the reference to the event. The event itself stays with whoever passed it
            // in.
            EventDisable();
        }

        internal void EventEnable(AutoResetEvent cEvent)
        {
            m_cEvent = cEvent;
        }

        internal void EventDisable()
        {
            m_cEvent = null;
        }

        internal bool SetResponseTimeout(int nTimeoutMS)
        {
            bool bRes = false;

            // Zero or negative values are refused with false. An unchanged value returns true
            // without signalling.
            if (nTimeoutMS > 0)
            {
                if (nTimeoutMS != m_nResponseTimeout)
                {
                    m_nResponseTimeout = nTimeoutMS;
                    SetEvent();
                }
                bRes = true;
            }
            return bRes;
        }

        internal int GetResponseTimeout()
        {
            return m_nResponseTimeout;
        }

        internal bool SetLinktestTime(int nTimerMS)
        {
            bool bRes = false;

            if (nTimerMS > 0)
            {
                if (nTimerMS != m_nLinktestTime)
                {
                    m_nLinktestTime = nTimerMS;
                    SetEvent();
                }
                bRes = true;
            }
            return bRes;
        }

        internal int GetLinktestTime()
        {
            return m_nLinktestTime;
        }

        internal bool SetReconnectionTime(int nTimerMS)
        {
            bool bRes = false;

            if (nTimerMS > 0)
            {
                if (nTimerMS != m_nReconnectionTime)
                {
                    m_nReconnectionTime = nTimerMS;
                    SetEvent();
                }
                bRes = true;
            }
            return bRes;
        }

        internal int GetReconnectionTime()
        {
            return m_nReconnectionTime;
        }


        internal bool SetRetryCount(int nRetry)
        {
            bool bRes = false;

            // Zero is accepted, and no signal is sent even when the value changes.
            if (nRetry >= 0)
            {
                m_nRetryCount = nRetry;
                bRes = true;
            }
            return bRes;
        }

        internal int GetRetryCount()
        {
            return m_nRetryCount;
        }

        private void SetEvent()
        {
            // Does nothing while no event is attached, so the setters work before EventEnable.
            if (m_cEvent != null)
            {
                m_cEvent.Set();
            }
        }
    }
}
