/*
 * Runs one peer session of a segment-based protocol carried in UDP datagrams, sent through a
 * socket shared with the caller. Two entry points drive it: OnIdle, called with the current tick
 * count, sends handshake packets, data windows, retransmissions and link tests as timeouts pass,
 * and OnPacketReceived dispatches each incoming packet to the handler for the current state. A
 * session reaches ESTAB through a SYN, SYN+ACK, ACK exchange and leaves it through FIN, RST, retry
 * exhaustion or a socket failure. Connected, received, send-completed and disconnected
 * notifications are queued on the shared event box, and an active session that closes waits and
 * then reconnects on its own.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PriteTix
{
    /*
     CUIMTSessionクラスは、通信処理およびセッション制御処理を行います。
     */
    internal class CUIMTSession : IDisposable
    {
        //通信状態
        private enum ECOMM_MODE
        {
            TYPE_NONE,          //無し
            TYPE_ACTIVE,        //能動側
            TYPE_PASSIVE        //受動側
        };
        //通信状態
        private enum ECOMM_STAT
        {
            /// <summary>
            /// Declaration order is relied upon: Close sends FIN only for states from
            /// STATE_SYN_SENT on, and GotoClosed raises a disconnect event only when leaving
            /// STATE_ESTAB, the last value.
            /// </summary>
            STATE_NONE,         //未接続
            STATE_SYS_ERR,      //システムエラー
            STATE_WAIT_RECON,   //再接続待ち
            STATE_CLOSED,       //切断
            STATE_SYN_SENT,     //SYN送信済み
            STATE_SYN_RCVD,     //SYN受信済み
            STATE_ESTAB,        //接続済み
        };

        //コミュニケーションインタフェースオブジェクト
        private UdpClient m_cSocket;
        //パラメータ保持オブジェクト
        private CUIMTParam m_cParam;
        //通知イベント格納オブジェクト
        private CUIMTEventBox m_cEventBox;
        //送信メッセージ管理オブジェクト
        private CUIMTSendMsg m_cSendMsg;
        //通信モード
        private ECOMM_MODE m_eCommType;
        //通信状態
        private ECOMM_STAT m_eCommState;
        //ホストID
        private int m_nHostID;
        //ホストIPアドレス
        private IPEndPoint m_IPEndPoint;
        //セッションID
        private uint m_unSessionID;
        //1セグメントの最大サイズ
        private ushort m_usMSS;
        //未確認データの最大番号
        private ushort m_usMSN;
        //相手側の未確認データの最大番号
        private ushort m_usRemoteMSN;
        //送信シーケンス番号
        private ushort m_usSeqNo;
        //受信確認応答番号
        private ushort m_usAckNo;
        //相手からの受信確認応答番号
        private ushort m_usRespAckNo;
        //送信中メッセージのサイズ
        private uint m_unSendMsgSize;
        //送信済みメッセージのサイズ
        private uint m_unSendedMsgSize;
        //送信中メッセージの再送中（送信済み含む）
        private bool m_bSendRetring;
        //リンクテスト要求済み
        private bool m_bLinktestReq;
        //受信メッセージバッファ
        private byte[] m_abtRecvMsg;
        //受信中メッセージのサイズ
        private uint m_unRecvMsgSize;
        //受信済みメッセージのサイズ
        private uint m_unRecvedMsgSize;
        //受信済みフラグ
        private uint[] m_aunRecvWindMap;
        //受信済みフラグ数
        private int m_nRecvWindMapCount;
        //受信中メッセージのシーケンス番号
        private ushort m_usRecvWindSeqNo;
        //最後にメッセージを送信した時間
        private int m_nSendLastTime;
        //最後にデータを送信した時間
        private int m_nDataSendLastTime;
        //最後にメッセージを受信した時間
        private int m_nRecvLastTime;
        //リトライ回数
        private int m_nRetryCount;

        //メッセージの最大数
        private const int MAX_SEGMENT_NUMBER = 46;
        //送信可能な最大メッセージ数
        private const int MAX_SEND_QUEUE = 256;
        //送信パケットの最大サイズ
        private const int MAX_SEGMENT_SIZE = 1400;

        /// <summary>
        /// The socket, parameter object and event box are passed in and shared; Dispose does not
        /// close or dispose the socket.
        /// </summary>
        internal CUIMTSession(int nHostID, IPEndPoint cIPEndPoint, UdpClient cSocket, CUIMTParam cParam, CUIMTEventBox cEventBox)
        {
            m_nHostID = nHostID;
            m_IPEndPoint = cIPEndPoint;
            m_cSocket = cSocket;
            m_cParam = cParam;
            m_cEventBox = cEventBox;
            m_cSendMsg = new CUIMTSendMsg(CUIMTSession.MAX_SEND_QUEUE);
            m_usMSS = CUIMTSession.MAX_SEGMENT_SIZE;
            m_usMSN = CUIMTSession.MAX_SEGMENT_NUMBER;

            m_eCommType = ECOMM_MODE.TYPE_NONE;
            m_eCommState = ECOMM_STAT.STATE_NONE;
            m_unSessionID = 0;
            m_usSeqNo = 0;
            m_usAckNo = 0;
            m_usRespAckNo = 0;

            m_abtRecvMsg = null;
            // One bit per segment of the receive window: (46 + 31) / 32 gives 2 words, whose 64
            // bits cover the 46 segments.
            m_nRecvWindMapCount = (m_usMSN + 31) / 32;
            m_aunRecvWindMap = new uint[m_nRecvWindMapCount];
        }

        /// <summary>Objectの解放をします。</summary>
        public void Dispose()
        {
            // Close sends FIN first if a handshake was started; after the bitmap is dropped here,
            // the session must not process further DAT packets, since DoEstabState indexes it.
            Close();
            if(m_aunRecvWindMap != null) {
                m_aunRecvWindMap = null;
            }
        }

        /*
         能動オープン
         */
        internal EUIMTResult ActiveOpen()
        {
            // Only a fresh session can be opened; once it has closed, the state is STATE_CLOSED or
            // STATE_WAIT_RECON, so later reopening happens only through ActiveReopen from OnIdle.
            if (m_eCommState != ECOMM_STAT.STATE_NONE) {
                return EUIMTResult.EUIMTResultAlreadyOpened;
            }
            m_eCommType = ECOMM_MODE.TYPE_ACTIVE;
            return ActiveReopen();
        }

        /*
         能動ロジックのオープン
         */
        private EUIMTResult ActiveReopen()
        {
            // A new session ID comes from the tick count; the SYN then goes out with sequence 0
            // and leaves m_usSeqNo at 1, which is the AckNo the SYN+ACK must carry.
            m_unSessionID = (uint)Environment.TickCount;
            m_usSeqNo = 0;
            m_usAckNo = 0;
            m_usRespAckNo = 0;
            m_usMSS = CUIMTSession.MAX_SEGMENT_SIZE;
            m_usMSN = CUIMTSession.MAX_SEGMENT_NUMBER;
            m_bLinktestReq = false;
            m_bSendRetring = false;

            // SYN送信
            if (SendPacketSyn()) {
                m_eCommState = ECOMM_STAT.STATE_SYN_SENT;
                return EUIMTResult.EUIMTResultNoErr;
            } else {
                return EUIMTResult.EUIMTResultSocketErr;
            }
        }

        /*
         受動オープン
         */
        internal EUIMTResult PassiveOpen(CUIMTPacket cPacket)
        {
            if (m_eCommState != ECOMM_STAT.STATE_NONE) {
                return EUIMTResult.EUIMTResultAlreadyOpened;
            }
            m_eCommType = ECOMM_MODE.TYPE_PASSIVE;
            return PassiveReopen(cPacket);
        }

        /*
         受動のオープン
         */
        private EUIMTResult PassiveReopen(CUIMTPacket cPacket)
        {
            // The passive side adopts the peer's session ID and expects sequence 1 next, matching
            // an active side whose SYN carried sequence 0.
            m_unSessionID = cPacket.SessionID;
            m_usSeqNo = 0;
            m_usAckNo = 1;
            m_usRespAckNo = 0;
            m_usMSS = CUIMTSession.MAX_SEGMENT_SIZE;
            m_usMSN = CUIMTSession.MAX_SEGMENT_NUMBER;
            m_bLinktestReq = false;
            m_bSendRetring = false;

            // The segment size used is the smaller of the local maximum and the peer's offer; the
            // peer's MSN limits how many segments one send burst may contain.
            if(cPacket.GetOptionMSS() < m_usMSS) {
                m_usMSS = cPacket.GetOptionMSS();
            }
            m_usRemoteMSN = cPacket.GetOptionMSN();

            // SYN+ACK送信
            if (SendPacketSynAck()) {
                m_eCommState = ECOMM_STAT.STATE_SYN_RCVD;
                return EUIMTResult.EUIMTResultNoErr;
            } else {
                return EUIMTResult.EUIMTResultSocketErr;
            }
        }

        /*
         クローズ
         */
        internal EUIMTResult Close()
        {
            // FIN goes out only once a handshake has begun; if that send fails, the session is
            // already in STATE_SYS_ERR and GotoClosed is skipped.
            if (m_eCommState >= ECOMM_STAT.STATE_SYN_SENT) {
                if (!SendPacketFin()) {
                    return EUIMTResult.EUIMTResultSysErr;
                }
            }
            // An active session ends in STATE_WAIT_RECON here rather than STATE_CLOSED, so OnIdle
            // reopens it after the reconnection time if OnIdle keeps being called.
            GotoClosed(true);
            return EUIMTResult.EUIMTResultNoErr;
        }

        /*
         クローズ判定
         */
        internal bool IsClosed()
        {
            // STATE_WAIT_RECON does not count as closed, so an active session waiting to reconnect
            // is reported as open.
            return (m_eCommState == ECOMM_STAT.STATE_CLOSED || m_eCommState == ECOMM_STAT.STATE_SYS_ERR);
        }

        /*
         メッセージ送信
         */
        internal EUIMTResult SendMsg(ref byte[] abtData, uint unMsgID)
        {
            // Sending is only queued here: the data is copied into the queue and goes out on later
            // OnIdle calls; a full queue yields EUIMTResultSysErr.
            if (m_eCommState != ECOMM_STAT.STATE_ESTAB) {
                return EUIMTResult.EUIMTResultSendErr;
            }
            if (!m_cSendMsg.AddMsg(ref abtData, unMsgID)) {
                return EUIMTResult.EUIMTResultSysErr;
            }
            return EUIMTResult.EUIMTResultNoErr;
        }

        /*
         アイドル時処理
         */
        internal bool OnIdle(int nNowTime)
        {
            // Timer-driven work: each branch compares elapsed ticks with a parameter and either
            // sends, retries or resets. The return value is always true.
            int nTimer;
            switch (m_eCommState) {
                case ECOMM_STAT.STATE_SYN_SENT:
                case ECOMM_STAT.STATE_SYN_RCVD:
                    // Handshake retransmission example, with a 1000 ms timeout and 3 retries: SYN
                    // at 0, resends near 1000, 2000 and 3000 each raise the retry count, and near
                    // 4000 the count equals 3, so the session is reset.
                    nTimer = nNowTime - m_nSendLastTime;
                    if (nTimer >= m_cParam.GetResponseTimeout()) {
                        if (m_nRetryCount < m_cParam.GetRetryCount()) {
                            if(m_eCommState == ECOMM_STAT.STATE_SYN_SENT) {
                                SendPacketSyn(true);
                            } else {
                                SendPacketSynAck(true);
                            }
                        } else {
                            GotoReset();
                        }
                    }
                    break;
                case ECOMM_STAT.STATE_ESTAB:
                    if (m_cSendMsg.IsLoaded()) {
                        // When every sent segment is acknowledged, the next burst is sent: up to
                        // the peer's MSN segments, or fewer if the message runs out.
                        if (m_usSeqNo == m_usRespAckNo) {
                            m_bSendRetring = false;
                            for (int i = 0; (i < m_usRemoteMSN) && (m_unSendMsgSize != m_unSendedMsgSize); i++) {
                                if (!SendPacketDat(m_usSeqNo, false)) {
                                    break;
                                }
                            }
                        } else {
                            // Unacknowledged segments remain: after the response timeout only the
                            // first unacknowledged one is resent in retry mode, and DoEstabState
                            // resends the following ones as acknowledgements advance.
                            nTimer = nNowTime - m_nDataSendLastTime;
                            if (nTimer >= m_cParam.GetResponseTimeout()) {
                                if (m_nRetryCount < m_cParam.GetRetryCount()) {
                                    m_bSendRetring = true;
                                    SendPacketDat(m_usRespAckNo, true);
                                } else {
                                    GotoReset();
                                }
                            }
                        }
                    } else if (m_cSendMsg.LoadMsg()) {
                        m_unSendMsgSize = m_cSendMsg.GetMsgSize();
                        m_unSendedMsgSize = 0;
                        m_bSendRetring = false;
                        for (int i = 0; (i < m_usRemoteMSN) && (m_unSendMsgSize > m_unSendedMsgSize); i++) {
                            if (!SendPacketDat(m_usSeqNo, false)) {
                                break;
                            }
                        }
                    } else if (!m_bLinktestReq) {
                        nTimer = nNowTime - m_nRecvLastTime;
                        if (nTimer >= m_cParam.GetLinktestTime()) {
                            m_bLinktestReq = true;
                            SendPacketTst(false);
                        }
                    } else {
                        nTimer = nNowTime - m_nRecvLastTime;
                        if (nTimer >= m_cParam.GetResponseTimeout()) {
                            if (m_nRetryCount < m_cParam.GetRetryCount()) {
                                SendPacketTst(true);
                            } else {
                                GotoReset();
                            }
                        }
                    }
                    break;
                case ECOMM_STAT.STATE_WAIT_RECON:
                    // GotoClosed restarts m_nRecvLastTime, so the reconnect attempt comes one
                    // reconnection time after the close; a failed attempt is not reported here.
                    nTimer = nNowTime - m_nRecvLastTime;
                    if (nTimer >= m_cParam.GetReconnectionTime()) {
                        ActiveReopen();
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        /*
         ホストIDの取得
         */
        internal int GetHostID()
        {
            return m_nHostID;
        }

        /*
         エンドポイントの取得
         */
        internal IPEndPoint GetEndPoint()
        {
            return m_IPEndPoint;
        }

        /*
         セッションIDの取得
         */
        internal uint GetSessionID()
        {
            return m_unSessionID;
        }

        /*
         受信時の処理
         */
        internal void OnPacketReceived(CUIMTPacket cPacket, int nDataSize)
        {
            // セッションID判定
            if (cPacket.SessionID != m_unSessionID) {
                // A packet with a foreign session ID is a peer restart only if it is a pure SYN to
                // a passive session: the old session is reset with RST, and a SYN that passes the
                // check reopens with the new ID. Anything else is answered with an RST echoing the
                // packet.
                if (m_eCommType == ECOMM_MODE.TYPE_PASSIVE && cPacket.CtrlFlags == CUIMTPacket.SYN) {
                    // PASSIVE処理時、SYNで、監視オブジェクト内にセッションがない場合
                    GotoReset();
                    if (cPacket.CheckSYNPacket()) {
                        PassiveReopen(cPacket);
                        return;
                    }
                }
                SendPacketRst(cPacket);
                return;
            }

            // After an RST the state becomes STATE_CLOSED or STATE_WAIT_RECON, so the switch below
            // does nothing for this packet.
            if (cPacket.IsCtrlRST() && m_eCommState != ECOMM_STAT.STATE_CLOSED && m_eCommState != ECOMM_STAT.STATE_WAIT_RECON) {
                GotoClosed(false);
            }

            // nDataSize becomes the payload length; a header-only packet gives 0.
            nDataSize -= CUIMTPacket.CUIMT_HEADER_SIZE;
            // Any packet with the right session ID counts as a sign of life for the link test and
            // the reconnection timer.
            m_nRecvLastTime = Environment.TickCount;
            m_bLinktestReq = false;

            switch (m_eCommState) {
                case ECOMM_STAT.STATE_SYN_SENT:
                    DoSynSentState(cPacket, nDataSize);
                    break;
                case ECOMM_STAT.STATE_SYN_RCVD:
                    DoSynRcvdState(cPacket, nDataSize);
                    break;
                case ECOMM_STAT.STATE_ESTAB:
                    DoEstabState(cPacket, nDataSize);
                    break;
                case ECOMM_STAT.STATE_CLOSED:
                    break;
                default:
                    break;
            }
        }

        /*
         SYN受信時の処理（能動通信側）
         */
        private void DoSynSentState(CUIMTPacket cPacket, int nDataSize)
        {
            // The SYN+ACK must echo our numbers exactly: its SeqNo must equal m_usAckNo (0), and
            // its AckNo must equal m_usSeqNo (1 after the SYN). Its MSS must lie between 1 and our
            // MSS, its MSN must be above 0, and it must carry no payload; anything else is reset.
            if (cPacket.CtrlFlags == (CUIMTPacket.SYN | CUIMTPacket.ACK) &&
                cPacket.SeqNo == m_usAckNo && cPacket.AckNo == m_usSeqNo) {
                if (0 < cPacket.GetOptionMSS() && cPacket.GetOptionMSS() <= m_usMSS && cPacket.GetOptionMSN() > 0 && nDataSize == 0) {
                    m_usMSS = cPacket.GetOptionMSS();
                    m_usRemoteMSN = cPacket.GetOptionMSN();
                    m_usAckNo = (ushort)(cPacket.SeqNo + 1);
                    m_usRespAckNo = cPacket.AckNo;
                    // ACK送信
                    if (SendPacketAck()) {
                        GotoEstab();
                    }
                    return;
                }
            }
            GotoReset(cPacket);
        }

        /*
         SYN受信時の処理（受動通信側）
         */
        private void DoSynRcvdState(CUIMTPacket cPacket, int nDataSize)
        {
            // A repeated SYN means our SYN+ACK was lost, so it is resent with the same sequence
            // number; packets that are neither a pure SYN nor an ACK are ignored in this state.
            if (cPacket.CtrlFlags == CUIMTPacket.SYN) {
                // SYN送信
                SendPacketSynAck(true);
            } else if (cPacket.IsCtrlACK()) {
                // The ACK must acknowledge our SYN+ACK, so its AckNo must equal m_usSeqNo (1);
                // data carried on the same packet is processed at once as if already established.
                if (cPacket.AckNo == m_usSeqNo) {
                    m_usRespAckNo = cPacket.AckNo;
                    GotoEstab();
                    if (cPacket.IsCtrlDAT()) {
                        DoEstabState(cPacket, nDataSize);
                    }
                } else {
                    GotoReset(cPacket);
                }
            }
        }

        /*
         通信確立済み時の処理
         */
        private void DoEstabState(CUIMTPacket cPacket, int nDataSize)
        {
            short sResult;
            short sSeqNo;

            // The signed 16-bit difference counts our unacknowledged segments and keeps working
            // across sequence wraparound: with m_usSeqNo 5, AckNo 3 gives 2, and AckNo 6 gives -1,
            // acknowledging data never sent, which resets the session.
            sSeqNo = (short)(m_usSeqNo - cPacket.AckNo);
            if (!cPacket.IsCtrlACK() || sSeqNo<0 || ( !cPacket.IsCtrlDAT() && nDataSize > 0 )) {
                GotoReset(cPacket);
                return;
            }

            // GotoClosed may still report the disconnect as unsuccessful if a message is loaded at
            // the time.
            if (cPacket.IsCtrlFIN()) {
                GotoClosed(true);
            } else {
                uint unSendMsgID;
                byte[] abtMsg;
                uint unSendMsgSize;

                if (m_cSendMsg.IsLoaded()) {
                    // All segments are acknowledged; if the whole message has also been sent,
                    // completion is reported as successful and the slot is freed, so the next
                    // OnIdle can load the next message.
                    if (sSeqNo == 0) {
                        m_usRespAckNo = cPacket.AckNo;
                        if (m_unSendMsgSize == m_unSendedMsgSize) {
                            abtMsg = m_cSendMsg.TakeMsg(out unSendMsgID);
                            unSendMsgSize = (uint)abtMsg.Length;
                            m_cEventBox.AddSendCompletedEvent(m_nHostID, ref abtMsg, unSendMsgSize, unSendMsgID, true);
                        }
                    } else {
                        // Partial acknowledgement: progress while retrying resends the next
                        // unacknowledged segment at once with a fresh retry count, and a repeated
                        // acknowledgement without progress starts retry mode by resending the
                        // first unacknowledged segment.
                        sResult = (short)(cPacket.AckNo - m_usRespAckNo);
                        if (sResult > 0) {
                            m_usRespAckNo = cPacket.AckNo;
                            if (m_bSendRetring) {
                                m_nRetryCount = 0;
                                SendPacketDat(m_usRespAckNo, true);
                            }
                        } else if (sResult == 0 && !m_bSendRetring) {
                            m_bSendRetring = true;
                            m_nRetryCount = 0;
                            SendPacketDat(m_usRespAckNo, true);
                        }
                    }
                }
                // Position of the peer's segment relative to the next expected one; a negative
                // value is an old duplicate whose data is skipped, though it is still acknowledged
                // below.
                sResult = (short)(cPacket.SeqNo - m_usAckNo);
                if (cPacket.IsCtrlDAT()) {
                    if (sResult >= 0) {
                        // The first segment of a new message opens a window at m_usAckNo, clears
                        // the bitmap and sizes the buffer from the message-size option; if
                        // allocation fails, the exception is logged and the session is reset.
                        if (m_abtRecvMsg == null) {
                            m_usRecvWindSeqNo = m_usAckNo;
                            for (int j = 0; j < m_nRecvWindMapCount; j++) {
                                m_aunRecvWindMap[j] = 0;
                            }
                            m_unRecvMsgSize = cPacket.GetOptionMsgSize();
                            m_unRecvedMsgSize = 0;
                            try {
                                m_abtRecvMsg = new byte[m_unRecvMsgSize];
                            } catch(Exception objException) {
                                CDebugLog.EntryExceptionLog(objException, "");
                            }
                            if (m_abtRecvMsg == null) {
                                GotoReset();
                                return;
                            }
                        }
                        int nRecvedIndex;
                        uint unRecvedSize;
                        // Only segments inside the current window (indices 0 to MSN-1) are stored;
                        // later ones are dropped but still acknowledged.
                        nRecvedIndex = (short)(cPacket.SeqNo - m_usRecvWindSeqNo);
                        if (0 <= nRecvedIndex && nRecvedIndex < m_usMSN) {
                            // Byte offset equals the bytes before this window plus MSS times the
                            // index: with MSS 1400 and the window at the message start, index 2
                            // lands at 2800. A changed size option or data past the message end
                            // resets the session.
                            unRecvedSize = (uint)(m_unRecvedMsgSize + m_usMSS * nRecvedIndex);
                            if (m_unRecvMsgSize != cPacket.GetOptionMsgSize() || unRecvedSize + nDataSize > m_unRecvMsgSize) {
                                GotoReset(cPacket);
                                return;
                            } else {
                                int nRecvedMapIndex;
                                uint unRecvedBit;
                                nRecvedMapIndex = nRecvedIndex / 32;
                                // Segment i is tracked in word i / 32 at bit i % 32, so index 35
                                // is bit 3 of word 1; a set bit marks a duplicate that is not
                                // copied again.
                                unRecvedBit = (uint)(1 << nRecvedIndex % 32);
                                if ((m_aunRecvWindMap[nRecvedMapIndex] & unRecvedBit) == 0) {
                                    byte[] abtRecevedData;

                                    m_aunRecvWindMap[nRecvedMapIndex] |= unRecvedBit;
                                    abtRecevedData = cPacket.ShowRawData();
                                    for(int i = 0; i < nDataSize; i++) {
                                        m_abtRecvMsg[unRecvedSize + i] = abtRecevedData[CUIMTPacket.CUIMT_HEADER_SIZE + i];
                                    }
                                    // Advances the acknowledgement over contiguous received
                                    // segments only: with bits 0, 1 and 3 set and the ack at the
                                    // window start, it stops at 2, so the peer learns the first
                                    // missing segment.
                                    for (nRecvedIndex = (short)(m_usAckNo - m_usRecvWindSeqNo); nRecvedIndex < m_usMSN && (m_aunRecvWindMap[nRecvedIndex / 32] & (1 << nRecvedIndex % 32)) != 0; nRecvedIndex++);
                                    m_usAckNo = (ushort)(m_usRecvWindSeqNo + nRecvedIndex);
                                    // Because the last segment may be short, the estimate can
                                    // exceed the real size, hence >=: a 3000-byte message with MSS
                                    // 1400 completes at index 3, since 1400 * 3 = 4200. The buffer
                                    // is then handed to the event box and dropped, so the next DAT
                                    // allocates a new one.
                                    if (m_unRecvedMsgSize + m_usMSS * nRecvedIndex >= m_unRecvMsgSize) {
                                        m_cEventBox.AddReceivedEvent(m_nHostID, ref m_abtRecvMsg, m_unRecvMsgSize);
                                        m_unRecvMsgSize = 0;
                                        m_unRecvedMsgSize = 0;
                                        m_abtRecvMsg = null;
                                        for (int j = 0; j < m_aunRecvWindMap.Length; j++) {
                                            m_aunRecvWindMap[j] = 0;
                                        }
                                    } else if (nRecvedIndex == m_usMSN) {
                                        m_usRecvWindSeqNo += m_usMSN;
                                        for (int j = 0; j < m_aunRecvWindMap.Length; j++) {
                                            m_aunRecvWindMap[j] = 0;
                                        }
                                        m_unRecvedMsgSize += (uint)(m_usMSS * (m_usMSN - 1) + nDataSize);
                                    }
                                }
                            }
                        }
                    }
                    // Every DAT that did not cause a reset is answered, carrying the current
                    // m_usAckNo.
                    SendPacketAck();
                }
                if (cPacket.IsCtrlTST()) {
                    SendPacketAck();
                }
            }
        }

        /*
         通信確立の処理
         */
        private void GotoEstab()
        {
            m_eCommState = ECOMM_STAT.STATE_ESTAB;
            // The address bytes are read as a uint in machine byte order; an IPv6 address
            // contributes its first four bytes, and on a conversion failure the value stays 0.
            byte[] addr = m_IPEndPoint.Address.GetAddressBytes();
            uint ipAddr = 0;
            try {
                ipAddr = BitConverter.ToUInt32(addr, 0);
            } catch(Exception objException) {
                CDebugLog.EntryExceptionLog(objException, "");
            }
            m_cEventBox.AddConnectedEvent(m_nHostID, m_IPEndPoint.Port, ipAddr);
        }

        /*
         クローズ状態への遷移処理
         */
        private void GotoClosed(bool bSuccess)
        {
            uint unSendMsgID;
            byte[] abtMsg;
            uint unSendMsgSize;

            // Drains the loaded message and then every queued one, reporting each as failed; any
            // such message also turns the disconnect into an unsuccessful one.
            while (m_cSendMsg.IsLoaded()) {
                abtMsg = m_cSendMsg.TakeMsg(out unSendMsgID);
                unSendMsgSize = (uint)abtMsg.Length;
                m_cEventBox.AddSendCompletedEvent(m_nHostID, ref abtMsg, unSendMsgSize, unSendMsgID, false);
                bSuccess = false;
                m_cSendMsg.LoadMsg();
            }
            m_cSendMsg.Clear();
            // Clearing the ID means later packets with the old ID no longer match this session.
            m_unSessionID = 0;
            if (m_abtRecvMsg != null) {
                m_abtRecvMsg = null;
            }
            ECOMM_STAT eCommState;
            eCommState = m_eCommState;
            m_eCommState = ECOMM_STAT.STATE_CLOSED;
            if (eCommState >= ECOMM_STAT.STATE_ESTAB) {
                byte[] addr = m_IPEndPoint.Address.GetAddressBytes();
                uint ipAddr = 0;
                try {
                    ipAddr = BitConverter.ToUInt32(addr, 0);
                } catch (Exception objException) {
                    CDebugLog.EntryExceptionLog(objException, "");
                }
                m_cEventBox.AddDisconnectedEvent(m_nHostID, m_IPEndPoint.Port, ipAddr, bSuccess);
            }
            // Active sessions restart the reconnection timer and wait in STATE_WAIT_RECON, while
            // passive sessions stay in STATE_CLOSED.
            if (m_eCommType == ECOMM_MODE.TYPE_ACTIVE) {
                m_nRecvLastTime = Environment.TickCount;
                m_eCommState = ECOMM_STAT.STATE_WAIT_RECON;
            }
        }

        /*
         RST送信のみ
         */
        private void GotoReset()
        {
            // Without a received packet to mirror, the RST carries this session's own ID and
            // numbers; in OnPacketReceived this sends the old ID before PassiveReopen replaces it.
            CUIMTPacket cSendPacket = new CUIMTPacket();
            SetPacket(cSendPacket, CUIMTPacket.RST | CUIMTPacket.ACK);
            SendPacket(cSendPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, false);
            GotoClosed(false);
        }

        /*
         RST送信後クローズへ
         */
        private void GotoReset(CUIMTPacket cPacket)
        {
            SendPacketRst(cPacket);
            GotoClosed(false);
        }

        /*
         システムエラー状態への遷移処理
         */
        private void GotoSystemError()
        {
            // STATE_SYS_ERR is set after GotoClosed so that it overrides STATE_WAIT_RECON; OnIdle
            // does nothing in this state, so no reconnect follows.
            GotoClosed(false);
            m_eCommState = ECOMM_STAT.STATE_SYS_ERR;
        }

        /*
         SYNパケット送信
         */
        private bool SendPacketSyn(bool bRetry = false)
        {
            CUIMTPacket cSendSynPacket = new CUIMTPacket();
            SetPacket(cSendSynPacket, CUIMTPacket.SYN);
            cSendSynPacket.SetOptionMSS(m_usMSS);
            cSendSynPacket.SetOptionMSN(m_usMSN);
            if (bRetry) {
                // A retry must repeat the original sequence number: the first SYN went out as 0
                // and moved m_usSeqNo to 1, so the retry subtracts 1 to resend 0.
                cSendSynPacket.SeqNo -= 1;
            } else {
                m_usSeqNo += 1;
            }

            return SendPacket(cSendSynPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, bRetry);
        }

        /*
         SYN+ACKパケット送信
         */
        private bool SendPacketSynAck(bool bRetry = false)
        {
            CUIMTPacket cSendSynAckPacket = new CUIMTPacket();
            SetPacket(cSendSynAckPacket, CUIMTPacket.SYN | CUIMTPacket.ACK);
            cSendSynAckPacket.SetOptionMSS(m_usMSS);
            cSendSynAckPacket.SetOptionMSN(m_usMSN);
            if (bRetry) {
                cSendSynAckPacket.SeqNo -= 1;
            } else {
                m_usSeqNo += 1;
            }

            return SendPacket(cSendSynAckPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, bRetry);
        }

        /*
         ACKパケット送信
         */
        private bool SendPacketAck(bool bRetry = false)
        {
            CUIMTPacket cSendPacket = new CUIMTPacket();
            SetPacket(cSendPacket, CUIMTPacket.ACK);

            return SendPacket(cSendPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, bRetry);
        }

        /*
         FINパケット送信
         */
        private bool SendPacketFin(bool bRetry = false)
        {
            CUIMTPacket cSendPacket = new CUIMTPacket();
            SetPacket(cSendPacket, CUIMTPacket.FIN | CUIMTPacket.ACK);
            if (bRetry) {
                // FIN consumes a sequence number like SYN, and a retry reuses it.
                cSendPacket.SeqNo -= 1;
            } else {
                m_usSeqNo += 1;
            }

            return SendPacket(cSendPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, bRetry);
        }

        /*
         TSTパケット送信
         */
        private bool SendPacketTst(bool bRetry = false)
        {
            CUIMTPacket cSendPacket = new CUIMTPacket();
            SetPacket(cSendPacket, CUIMTPacket.TST | CUIMTPacket.ACK);

            return SendPacket(cSendPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, bRetry);
        }

        /*
         RSTパケット送信
         */
        private bool SendPacketRst(CUIMTPacket cRecvPacket)
        {
            CUIMTPacket cSendPacket = new CUIMTPacket();

            // The RST echoes the offending packet's session ID and swaps its sequence and
            // acknowledgement numbers so the peer can match it to what it sent.
            cSendPacket.SetProtocolID();
            cSendPacket.Reserved = 0;
            cSendPacket.CtrlFlags = CUIMTPacket.RST | CUIMTPacket.ACK;
            cSendPacket.SessionID = cRecvPacket.SessionID;
            cSendPacket.SeqNo = cRecvPacket.AckNo;
            cSendPacket.AckNo = cRecvPacket.SeqNo;
            cSendPacket.SetOptionZero();
            return SendPacket(cSendPacket.ShowRawData(), CUIMTPacket.CUIMT_HEADER_SIZE, false);
        }

        /*
         データパケット送信
         */
        private bool SendPacketDat(ushort usSendSeqNo, bool bRetry)
        {
            uint unOffset;
            uint unPacketSize;

            //送信済みセグメント数から未確認分を戻った位置（32767 セグメントを超えても正しい）
            unOffset = (uint)((m_unSendedMsgSize + m_usMSS - 1) / m_usMSS - (ushort)(m_usSeqNo - usSendSeqNo)) * m_usMSS;
            m_bLinktestReq = false;
            // The offset must fall inside the loaded message, so callers request only the next new
            // segment or one already sent.
            byte[] packet = m_cSendMsg.GetPacket(unOffset, m_usMSS);
            unPacketSize = (uint)packet.Length - CUIMTPacket.CUIMT_HEADER_SIZE;
            CUIMTPacket cSendPacket = new CUIMTPacket(packet);
            ushort usCtrlFlags = CUIMTPacket.DAT | CUIMTPacket.ACK;
            // MST marks the first segment and MEN the one that ends the message; a single-segment
            // message carries both.
            if (unOffset == 0) {
                usCtrlFlags |= CUIMTPacket.MST;
            }
            if (m_unSendMsgSize == unOffset + unPacketSize) {
                usCtrlFlags |= CUIMTPacket.MEN;
            }
            SetPacket(cSendPacket, usCtrlFlags);
            // SetPacket wrote the current sequence number, which is replaced here so a
            // retransmission carries its original number.
            cSendPacket.SeqNo = usSendSeqNo;
            cSendPacket.SetOptionMsgSize(m_unSendMsgSize);

            if(SendPacket(cSendPacket.ShowRawData(), packet.Length, bRetry)) {
                // Only a first transmission advances the sent-byte count and the sequence number,
                // while every send refreshes the data-send time used for retry timeouts.
                if(!bRetry) {
                    m_unSendedMsgSize += unPacketSize;
                    m_usSeqNo++;
                }
                m_nDataSendLastTime = Environment.TickCount;
                return true;
            } else {
                return false;
            }
        }

        /*
         通信パケット処理
         */
        private bool SendPacket(byte[] abtData, int nSize, bool bRetry)
        {
            bool result;
            int nSendSize;
            result = false;
            // The send is repeated every 10 ms while the socket reports 0 bytes; a partial send or
            // an exception (counted as -1) ends the loop as a failure and moves the session to
            // STATE_SYS_ERR.
            do {
                nSendSize = 0;
                try {
                    nSendSize = m_cSocket.Send(abtData, nSize, m_IPEndPoint);
                } catch(Exception objException) {
                    CDebugLog.EntryExceptionLog(objException, "");
                    nSendSize = -1;
                }
                if(nSendSize == nSize) {
                    m_nSendLastTime = Environment.TickCount;
                    // A successful retry raises the retry count checked in OnIdle, while a first
                    // send resets it to 0.
                    if (bRetry) {
                        m_nRetryCount++;
                    } else {
                        m_nRetryCount = 0;
                    }
                    result = true;
                    break;
                }
                if (nSendSize == 0) {
                    Thread.Sleep(10);
                }
            } while (nSendSize == 0);

            if(!result) {
                GotoSystemError();
            }

            return result;
        }

        /*
         基本情報のセット
         */
        private void SetPacket(CUIMTPacket cPacket, ushort usCtrlFlags)
        {
            // Fills the common header with this session's ID and current sequence and
            // acknowledgement numbers; callers then adjust individual fields or add options.
            cPacket.SetProtocolID();
            cPacket.Reserved = 0;
            cPacket.CtrlFlags = usCtrlFlags;
            cPacket.SessionID = m_unSessionID;
            cPacket.SeqNo = m_usSeqNo;
            cPacket.AckNo = m_usAckNo;
            cPacket.SetOptionZero();
        }
    }
}
