/*
 * Keeps the sessions of remote hosts in a slot array that grows by 10 entries, giving each new
 * session a rising host ID. Create fills the first empty slot; Remove and Clear dispose sessions
 * and empty their slots; the two Search overloads scan for a match by endpoint or by ID. OnIdle
 * drives every session with one shared tick value and disposes those that report themselves
 * closed. m_nCount tracks the occupied slots and, with the limit from SetMaxCount, decides through
 * CanAdd whether Create may add another.
 */
using System.Net;
using System.Net.Sockets;

namespace PriteTix
{
    /// <summary>
    /// リモートホストのセッションを管理します。
    /// </summary>
    internal class CUIMTSessionManager
    {
        /// <summary>メモリ確保単位</summary>
        private const int N_ALLOC_SIZE = 10;

        /// <summary>パラメータオブジェクト</summary>
        private CUIMTParam m_cParam;

        /// <summary>イベントバウンダリ</summary>
        private CUIMTEventBox m_cEventBox;

        /// <summary>セッションのコレクション</summary>
        private CUIMTSession[] m_acHostList;

        /// <summary>オブジェクト数</summary>
        private int m_nCount;

        /// <summary>ホストの最大数</summary>
        private int m_nMaxCount;

        /// <summary>ホストID（最新のID）</summary>
        private int m_nHostID;

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="cParam">パラメーターオブジェクト</param>
        /// <param name="cEventBox">イベントバウンダリ</param>
        internal CUIMTSessionManager(CUIMTParam cParam, CUIMTEventBox cEventBox)
        {
            // The parameter and event objects are passed unchanged to every session that Create
            // builds.
            m_cParam = cParam;
            m_cEventBox = cEventBox;
            m_nCount = 0;
            m_nMaxCount = 0;
            m_nHostID = 0;

            // All slots start empty; null marks a free slot that Create may fill.
            m_acHostList = new CUIMTSession[N_ALLOC_SIZE];
        }

        /// <summary>
        /// ホスト数最大数設定
        /// </summary>
        internal void SetMaxCount(int nMaxCount)
        {
            // Zero or a negative value means no limit in CanAdd. Lowering the limit below the
            // current count removes no session but blocks further Create calls.
            m_nMaxCount = nMaxCount;
        }

        /// <summary>
        /// ホスト数取得
        /// </summary>
        internal int GetCount()
        {
            return m_nCount;
        }

        /// <summary>
        /// ホストオブジェクトの生成
        /// </summary>
        internal CUIMTSession Create(UdpClient cSocket, IPEndPoint cIpEndPoint)
        {
            //生成可能数異常//
            if (CanAdd() == false)
            {
                // A full manager returns null without creating a session or advancing the ID
                // counter.
                return null;
            }

            //メモリ拡張//
            if (m_nCount >= m_acHostList.Length)
            {
                //拡張//
                CUIMTSession[] aSessionList = new CUIMTSession[m_acHostList.Length + N_ALLOC_SIZE];
                // The array grows only when every slot is occupied, since m_nCount equals the
                // number of non-null slots; e.g. with 10 sessions it becomes 20 long and old
                // entries keep their indexes.
                m_acHostList.CopyTo(aSessionList, 0);
                m_acHostList = aSessionList;
            }

            //オブジェクト設定//
            CUIMTSession cHost = null;
            // The first null slot is used, so a slot freed by Remove or OnIdle is filled before
            // the newly grown area.
            for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
            {
                if (m_acHostList[nLoop] == null)
                {
                    //オブジェクト生成//
                    m_nHostID++;
                    // The ID is incremented before use, so the first session gets 1. IDs keep
                    // rising across Remove and Clear and are not reused.
                    cHost = new CUIMTSession(m_nHostID, cIpEndPoint, cSocket, m_cParam, m_cEventBox);
                    m_acHostList[nLoop] = cHost;

                    //登録数加算//
                    ++m_nCount;

                    break;
                }
            }
            return cHost;
        }

        /// <summary>
        /// ホストの削除
        /// </summary>
        /// <param name="nHostID">ホストID.</param>
        /// <returns>true:削除に成功。false:失敗</returns>
        internal bool Remove(int nHostID)
        {
            //リストから検索//
            for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
            {
                CUIMTSession cHost = m_acHostList[nLoop];
                // Only the first session with the ID is removed; it is disposed before the slot is
                // cleared and the count decremented.
                if (cHost != null && cHost.GetHostID() == nHostID)
                {
                    //削除//
                    if (m_acHostList[nLoop] != null)
                    {
                        m_acHostList[nLoop].Dispose();
                    }
                    m_acHostList[nLoop] = null;
                    --m_nCount;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ホストの検索
        /// </summary>
        /// <param name="cIpEndPoint">IP</param>
        /// <returns>見つかったホストを戻す。見つからなかったら、null。</returns>
        internal CUIMTSession Search(IPEndPoint cIpEndPoint)
        {
            if (cIpEndPoint != null)
            {
                //リストから検索//
                for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
                {
                    CUIMTSession cHost = m_acHostList[nLoop];
                    // IPEndPoint.Equals compares address and port, so the same address on another
                    // port is a different host; the first match in slot order is returned.
                    if (cHost != null && cHost.GetEndPoint().Equals(cIpEndPoint))
                    {
                        return cHost;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// ホストの検索
        /// </summary>
        /// <param name="nHostID">ホストID.</param>
        /// <returns>見つかったホーストを戻す。見つからなかったら、null。</returns>
        internal CUIMTSession Search(int nHostID)
        {
            //リストから検索//
            for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
            {
                CUIMTSession cHost = m_acHostList[nLoop];
                // Returns null when no slot holds the ID, e.g. after the session was removed or
                // closed by OnIdle.
                if (cHost != null && cHost.GetHostID() == nHostID)
                {
                    return cHost;
                }
            }
            return null;
        }

        /// <summary>
        /// ホストの全削除
        /// </summary>
        internal void Clear()
        {
            //リストから検索//
            for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
            {
                //削除//
                if (m_acHostList[nLoop] != null)
                {
                    m_acHostList[nLoop].Dispose();
                }
                // Every slot is emptied but the array keeps its grown size, and m_nHostID is not
                // reset.
                m_acHostList[nLoop] = null;
            }
            //登録数0//
            m_nCount = 0;
        }

        /// <summary>
        /// アイドル処理一定周期で呼ばれる
        /// </summary>
        internal void OnIdle()
        {
            // One TickCount value is read before the loop, so every session sees the same time in
            // this pass.
            int nTime = System.Environment.TickCount;
            for (int nLoop = 0; nLoop < m_acHostList.Length; nLoop++)
            {
                CUIMTSession cHost = m_acHostList[nLoop];
                if (cHost != null)
                {
                    // The session is polled before the closed check, so one that closes during its
                    // own OnIdle is disposed in the same pass.
                    cHost.OnIdle(nTime);

                    //切断状態//
                    if (cHost.IsClosed() == true)
                    {
                        //削除//
                        if (m_acHostList[nLoop] != null)
                        {
                            m_acHostList[nLoop].Dispose();
                        }
                        m_acHostList[nLoop] = null;

                        //登録数を減らす//
                        --m_nCount;
                    }
                }
            }
        }

        /// <summary>
        /// ホスト登録可能判定
        /// </summary>
        /// <returns>true:登録可能。false:登録できない</returns>
        internal bool CanAdd()
        {
            // E.g. with a limit of 3, CanAdd is true for counts 0 to 2 and false at 3.
            return (m_nMaxCount <= 0 || m_nCount < m_nMaxCount);
        }
    }
}
