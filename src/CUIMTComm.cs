/*
 * Exposes the UIMT communication API as a thin facade: every public method forwards its arguments
 * to one CUIMTCommImpl instance and returns that instance's result unchanged, adding no checks,
 * locking or state of its own. Timer and protocol parameters are set through the Set methods, and
 * a channel is opened either actively or passively with an IUIMTEvent receiver. Peers are
 * registered with AddConnectHost, and messages go out with SendMsg using the host ID handed back
 * there. Any ordering rules between these calls are kept by the implementation, not by this class.
 */
using System;

namespace PriteTix
{
    /// <summary>UIMT通信クラスです。</summary>
    public class CUIMTComm
    {
        // 実処理インスタンス
        private CUIMTCommImpl m_cImpl;

        // コンストラクタ
        public CUIMTComm()
        {
            // One implementation object is created per wrapper and kept for its whole lifetime, so
            // every call on this instance works on the same underlying state.
            m_cImpl = new CUIMTCommImpl();
        }

        /// <summary>監視イベント発生用タイマ起動間隔の設定</summary>
        /// <param name="nIdleTimer">タイマ起動間隔[ms]</param>
        public void SetIdleEventTimer(int nIdleTimer)
        {
            m_cImpl.SetIdleEventTimer(nIdleTimer);
        }

        /// <summary>能動オープン</summary>
        /// <param name="iEvent">イベント受信用インタフェース</param>
        /// <param name="strBindIP">バインドするローカルのIPアドレス</param>
        /// <param name="nBindPort">バインドするローカルのポート番号</param>
        public EUIMTResult ActiveOpen(IUIMTEvent iEvent, String strBindIP, Int32 nBindPort)
        {
            // Active and passive open both hand the event receiver straight through; this wrapper
            // keeps no reference to it.
            return m_cImpl.ActiveOpen(iEvent, strBindIP, nBindPort);
        }

        /// <summary>受動オープン</summary>
        /// <param name="iEvent">イベント受信用インタフェース</param>
        /// <param name="strBindIP">バインドするローカルのIPアドレス</param>
        /// <param name="nBindPort">バインドするローカルのポート番号</param>
        /// <param name="nMaxSessionCount">接続最大数</param>
        public EUIMTResult PassiveOpen(IUIMTEvent iEvent, String strBindIP, Int32 nBindPort, Int32 nMaxSessionCount)
        {
            return m_cImpl.PassiveOpen(iEvent, strBindIP, nBindPort, nMaxSessionCount);
        }

        /// <summary>クローズ</summary>
        public EUIMTResult Close()
        {
            return m_cImpl.Close();
        }

        /// <summary>オープン判定</summary>
        public bool IsOpened()
        {
            return m_cImpl.IsOpened();
        }

        /// <summary>ホストの追加</summary>
        /// <param name="strHostName">ホスト名</param>
        /// <param name="nHostPort">ポート番号</param>
        /// <param name="nHostID">ホストID</param>
        public EUIMTResult AddConnectHost(String strHostName, Int32 nHostPort, out Int32 nHostID)
        {
            // The host ID is produced by the implementation through the out parameter and is the
            // key later passed to RemoveConnectHost and SendMsg.
            return m_cImpl.AddConnectHost(strHostName, nHostPort, out nHostID);
        }

        /// <summary>ホストの削除</summary>
        /// <param name="nHostID">ホストID</param>
        public EUIMTResult RemoveConnectHost(Int32 nHostID)
        {
            return m_cImpl.RemoveConnectHost(nHostID);
        }

        /// <summary>ホスト全削除</summary>
        public void ClearConnectHost()
        {
            m_cImpl.ClearConnectHost();
        }

        /// <summary>メッセージの送信</summary>
        /// <param name="nHostID">ホストID</param>
        /// <param name="abtData">送信するメッセージのバイト配列</param>
        public EUIMTResult SendMsg(Int32 nHostID, Byte[] abtData, UInt32 unMsgID)
        {
            // The message ID is passed along with the data unchanged; this wrapper neither copies
            // nor validates the byte array.
            return m_cImpl.SendMsg(nHostID, abtData, unMsgID);
        }

        /// <summary>ローカルポートの取得</summary>
        public Int32 GetLocalPort()
        {
            return m_cImpl.GetLocalPort();
        }

        /// <summary>レスポンスのタイムアウト時間の設定</summary>
        /// <param name="nTimeoutMS">レスポンスのタイムアウト時間[ms]</param>
        public bool SetResponseTimeout(Int32 nTimeoutMS)
        {
            // Each setter here returns the implementation's bool result as is, and each getter
            // returns the implementation's value without caching it here.
            return m_cImpl.SetResponseTimeout(nTimeoutMS);
        }

        /// <summary>レスポンスタイムアウトの時間の取得</summary>
        public Int32 GetResponseTimeout()
        {
            return m_cImpl.GetResponseTimeout();
        }

        /// <summary>リンクテストの時間の設定</summary>
        /// <param name="nTimerMS">リンクテストの時間[ms]</param>
        public bool SetLinktestTime(Int32 nTimerMS)
        {
            return m_cImpl.SetLinktestTime(nTimerMS);
        }

        /// <summary>リンクテストの時間の取得</summary>
        public Int32 GetLinktestTime()
        {
            return m_cImpl.GetLinktestTime();
        }

        /// <summary>再接続の時間の設定</summary>
        /// <param name="nTimerMS">再接続の時間[ms]</param>
        public bool SetReconnectionTime(Int32 nTimerMS)
        {
            return m_cImpl.SetReconnectionTime(nTimerMS);
        }

        /// <summary>再接続の時間の取得</summary>
        public Int32 GetReconnectionTime()
        {
            return m_cImpl.GetReconnectionTime();
        }

        /// <summary>再送回数の設定</summary>
        /// <param name="nRetry">UIMT通信プロトコルでの再送回数（0～255）</param>
        public bool SetRetryCount(Int32 nRetry)
        {
            // The 0 to 255 range documented for the retry count is not checked in this class;
            // whether a value is accepted is decided by the implementation.
            return m_cImpl.SetRetryCount(nRetry);
        }
        /// <summary>再送回数の取得</summary>
        public Int32 GetRetryCount()
        {
            return m_cImpl.GetRetryCount();
        }
    }
}
