/*
 * Runs a UDP endpoint that carries sessions to remote hosts over one socket. An asynchronous
 * receive callback queues each datagram with its sender and signals an event. A worker task wakes
 * on that event or every 100 ms, dispatches the queued packets to the session matching each
 * sender, and then calls the session manager's idle step. In active mode callers add and remove
 * hosts themselves; in passive mode sessions are created from incoming SYN packets up to a
 * maximum. m_cLock serializes session-manager access between caller threads and the worker, and
 * Close must run before the object can be opened again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Threading.Tasks;

namespace PriteTix
{
    internal class CUIMTCommThread
    {
        /// <summary>
        /// Caps the number of queued datagrams; packets that arrive while 8192 are waiting are
        /// dropped silently.
        /// </summary>
        private const int N_RECV_QUEUE = 8192;
        private const int N_EVENT_BOX = 2000;

        private CUIMTSessionManager m_cSessionMgr = null;
        private CUIMTEventBox m_cEventBox = null;
        private CUIMTParam m_cParam = null;

        private UdpClient m_cSocket = null;
        private Task m_cThread = null;
        /// <summary>
        /// Wakes the worker early; it is set by received datagrams, SendMsg and Close.
        /// </summary>
        private AutoResetEvent m_cEvent = null;
        private object m_cLock = null;
        private bool m_bEndFlag = false;
        private EUIMTOpenState m_eOpenState = EUIMTOpenState.EUIMTOpenStateClosed;
        /// <summary>
        /// Filled by ReceiveCallback and emptied by Execute; both use its SyncRoot as their lock.
        /// </summary>
        private Queue m_cReceiveQueue = null;

        private enum EUIMTOpenState
        {
            EUIMTOpenStateClosed = 0,
            EUIMTOpenStateActived = 1,
            EUIMTOpenStatePassived = 2,
        };

        private class CReceivedData
        {
            internal CReceivedData(byte[] abtData, IPEndPoint cIpEndPoint)
            {
                ReceivedData = abtData;
                SenderEndPoint = cIpEndPoint;
            }

            internal Byte[] ReceivedData { get; set; }
            internal IPEndPoint SenderEndPoint { get; set; }
        }

        internal CUIMTCommThread()
        {
            m_cParam = new CUIMTParam();
            m_cEvent = new AutoResetEvent(false);
            m_cLock = new Object();

            m_cEventBox = new CUIMTEventBox(N_EVENT_BOX);
            m_cSessionMgr = new CUIMTSessionManager(m_cParam, m_cEventBox);
            m_cReceiveQueue = new Queue();

            m_bEndFlag = false;
            m_eOpenState = EUIMTOpenState.EUIMTOpenStateClosed;
        }

        internal EUIMTResult ActiveOpen(String strBindIP, Int32 nBindPort)
        {
            if (IsOpened())
            {
                return EUIMTResult.EUIMTResultAlreadyOpened;
            }

            // In active mode the local side picks its peers through AddConnectHost, and incoming
            // SYN packets from unknown senders are never accepted.
            m_cSessionMgr.SetMaxCount(0);
            m_eOpenState = EUIMTOpenState.EUIMTOpenStateActived;

            return StartThread(strBindIP, nBindPort);
        }

        /// <summary>
        /// nMaxSessionCount bounds how many peers can be accepted; PacketReceived checks it through
        /// CanAdd before creating a session.
        /// </summary>
        internal EUIMTResult PassiveOpen(String strBindIP, Int32 nBindPort, Int32 nMaxSessionCount)
        {
            if (IsOpened())
            {
                return EUIMTResult.EUIMTResultAlreadyOpened;
            }

            m_cSessionMgr.SetMaxCount(nMaxSessionCount);
            m_eOpenState = EUIMTOpenState.EUIMTOpenStatePassived;

            return StartThread(strBindIP, nBindPort);
        }

        /// <summary>
        /// Binds the UDP socket to nBindPort on all local addresses; strBindIP appears only in the
        /// log text. Receiving is armed before the worker starts, so datagrams may queue early; the
        /// worker drains them on its first pass. If the task cannot start, Close undoes the open
        /// and the state returns to closed.
        /// </summary>
        private EUIMTResult StartThread(String strBindIP, Int32 nBindPort)
        {
            try
            {
                m_cSocket = new UdpClient(nBindPort);
            }
            catch (Exception ex)
            {
                String strLog = String.Format("Connect={0}:{1}", strBindIP, nBindPort);
                CDebugLog.EntryExceptionLog(ex, strLog);
                m_cSocket = null;
            }

            if (m_cSocket == null)
            {
                m_eOpenState = EUIMTOpenState.EUIMTOpenStateClosed;
                return EUIMTResult.EUIMTResultOpenErr;
            }

            try
            {
                m_cSocket.BeginReceive(new AsyncCallback(ReceiveCallback), m_cSocket);
                // Buffer sizes are set after the receive is armed; a failure here is only logged
                // and the open still succeeds.
                m_cSocket.Client.SendBufferSize = 128000;
                m_cSocket.Client.ReceiveBufferSize = 128000;
            }
            catch (Exception ex)
            {
                CDebugLog.EntryExceptionLog(ex, "SetBufferSize");
            }

            EUIMTResult eResult = EUIMTResult.EUIMTResultNoErr;
            m_cParam.EventEnable(m_cEvent);
            m_bEndFlag = false;

            m_cThread = new Task(new Action(Execute));
            if (m_cThread != null)
            {
                try
                {
                    m_cThread.Start();
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, "Start Thread");
                    m_cThread = null;
                }
            }

            if (m_cThread == null)
            {
                eResult = EUIMTResult.EUIMTResultSysErr;
            }

            if (eResult != EUIMTResult.EUIMTResultNoErr)
            {
                Close();
            }

            return eResult;
        }

        /// <summary>
        /// Runs on a pool thread for each datagram. It completes the receive under the queue lock,
        /// so it waits while the worker is dispatching a batch. Receive errors are swallowed;
        /// either way the receive is re-armed and the worker woken. Once the state is closed
        /// nothing is re-armed, which ends the chain of receives.
        /// </summary>
        private void ReceiveCallback(IAsyncResult cResult)
        {
            if (IsOpened())
            {
                lock (m_cReceiveQueue.SyncRoot)
                {
                    try
                    {
                        IPEndPoint cEndPoint = null;
                        byte[] abtReceivedData = m_cSocket.EndReceive(cResult, ref cEndPoint);
                        if (m_cReceiveQueue.Count < N_RECV_QUEUE)
                        {
                            CReceivedData cReceivedData = new CReceivedData(abtReceivedData, cEndPoint);
                            m_cReceiveQueue.Enqueue(cReceivedData);
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    m_cSocket.BeginReceive(new AsyncCallback(ReceiveCallback), m_cSocket);
                }
                catch
                {
                }
                m_cEvent.Set();
            }
        }

        /// <summary>
        /// Stops the worker first by setting the end flag and waking it, then waits so the worker's
        /// final ClearSession and end event finish before the socket is closed. With no task
        /// running it goes straight to disabling events and closing the socket.
        /// </summary>
        internal EUIMTResult Close()
        {
            if (m_cThread != null)
            {
                m_bEndFlag = true;
                m_cEvent.Set();

                try
                {
                    m_cThread.Wait();
                    m_cThread.Dispose();
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, "");
                }

                m_cThread = null;
            }

            m_cParam.EventDisable();

            try
            {
                m_cSocket.Close();
            }
            catch (Exception ex)
            {
                CDebugLog.EntryExceptionLog(ex, "");
            }

            m_eOpenState = EUIMTOpenState.EUIMTOpenStateClosed;

            return EUIMTResult.EUIMTResultNoErr;
        }

        internal Boolean IsOpened()
        {
            return (m_eOpenState == EUIMTOpenState.EUIMTOpenStateClosed) ? false : true;
        }

        private Boolean IsActiveOpened()
        {
            return (m_eOpenState == EUIMTOpenState.EUIMTOpenStateActived);
        }

        private Boolean IsPassiveOpened()
        {
            return (m_eOpenState == EUIMTOpenState.EUIMTOpenStatePassived);
        }

        /// <summary>
        /// Resolves the host to an address. A null or empty name means the broadcast address, and
        /// an IP literal is used as is. Other names go through DNS, which takes the first IPv4
        /// address or, if there is none, the first address returned. A session is created only if
        /// none exists for that endpoint; the new session is actively opened and its host ID
        /// returned.
        /// </summary>
        internal EUIMTResult AddConnectHost(String strHostName, Int32 nHostPort, out Int32 nHostID)
        {
            nHostID = 0;
            if (!IsOpened())
            {
                nHostID = 0;
                return EUIMTResult.EUIMTResultNotOpened;
            }

            if (!IsActiveOpened())
            {
                nHostID = 0;
                return EUIMTResult.EUIMTResultOpenModeErr;
            }

            IPAddress ipAddress = null;
            if ((strHostName == null) || (strHostName.Length == 0))
            {
                ipAddress = IPAddress.Broadcast;
            }
            else if (!IPAddress.TryParse(strHostName, out ipAddress))
            {
                IPHostEntry cIPHostEntry = null;

                try
                {
                    cIPHostEntry = Dns.GetHostEntry(strHostName);
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, strHostName);
                    cIPHostEntry = null;
                }

                if (cIPHostEntry == null || cIPHostEntry.AddressList.Length == 0)
                {
                    return EUIMTResult.EUIMTResultDNSErr;
                }

                ipAddress = cIPHostEntry.AddressList[0];
                for (Int32 i = 0; i < cIPHostEntry.AddressList.Length; i++)
                {
                    if (cIPHostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = cIPHostEntry.AddressList[i];
                        break;
                    }
                }
            }

            EUIMTResult eResult = EUIMTResult.EUIMTResultNoErr;
            // Keeps the search and the create as one step, so the worker cannot create a session
            // for the same endpoint in between.
            lock (m_cLock)
            {
                IPEndPoint point = null;
                try
                {
                    point = new IPEndPoint(ipAddress, nHostPort);
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, "");
                    point = null;
                }

                CUIMTSession cSession = m_cSessionMgr.Search(point);
                if (cSession == null && point != null)
                {
                    cSession = m_cSessionMgr.Create(m_cSocket, point);
                    cSession.ActiveOpen();
                    nHostID = cSession.GetHostID();
                    eResult = EUIMTResult.EUIMTResultNoErr;
                }
                else
                {
                    eResult = EUIMTResult.EUIMTResultAlreadyHost;
                }
            }

            return eResult;
        }

        internal EUIMTResult RemoveConnectHost(Int32 nHostID)
        {
            if (!IsOpened())
            {
                return EUIMTResult.EUIMTResultNotOpened;
            }

            if (!IsActiveOpened())
            {
                return EUIMTResult.EUIMTResultOpenModeErr;
            }

            EUIMTResult eResult = EUIMTResult.EUIMTResultNoErr;
            lock (m_cLock)
            {
                if (m_cSessionMgr.Remove(nHostID))
                {
                    eResult = EUIMTResult.EUIMTResultNoErr;
                }
                else
                {
                    eResult = EUIMTResult.EUIMTResultInvalidHostID;
                }
            }

            return eResult;
        }

        internal void ClearConnectHost()
        {
            if (!IsActiveOpened())
            {
                return;
            }

            ClearSession();
        }

        /// <summary>
        /// Blocks the caller until the event box yields an event or the timeout elapses; the end
        /// event the worker posts on shutdown arrives the same way.
        /// </summary>
        internal Boolean WaitEvent(ref CUIMTEvent.UUIMTEvent cEvent, UInt32 unTimeoutMS)
        {
            return m_cEventBox.GetEvent(ref cEvent, (Int32)unTimeoutMS);
        }

        /// <summary>
        /// Hands the data to the session under the lock, then wakes the worker so it can act on the
        /// new message without waiting out the 100 ms timeout. An unknown host ID gives
        /// EUIMTResultInvalidHostID and sends nothing.
        /// </summary>
        internal EUIMTResult SendMsg(Int32 nHostID, byte[] abtData, UInt32 unMsgID)
        {
            if (m_eOpenState == EUIMTOpenState.EUIMTOpenStateClosed)
            {
                return EUIMTResult.EUIMTResultNotOpened;
            }

            EUIMTResult eResult = EUIMTResult.EUIMTResultNoErr;
            try
            {
                lock (m_cLock)
                {
                    CUIMTSession cSession = m_cSessionMgr.Search(nHostID);
                    if (cSession == null)
                    {
                        eResult = EUIMTResult.EUIMTResultInvalidHostID;
                    }

                    if (eResult == EUIMTResult.EUIMTResultNoErr)
                    {
                        eResult = cSession.SendMsg(ref abtData, unMsgID);
                    }

                    if (eResult == EUIMTResult.EUIMTResultNoErr)
                    {
                        m_cEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                CDebugLog.EntryExceptionLog(ex, "");
                eResult = EUIMTResult.EUIMTResultSysErr;
            }

            return eResult;
        }

        internal Boolean SetResponseTimeout(Int32 nTimeoutMS)
        {
            return m_cParam.SetResponseTimeout(nTimeoutMS);
        }

        internal Int32 GetResponseTimeout()
        {
            return m_cParam.GetResponseTimeout();
        }

        internal Boolean SetLinktestTime(Int32 nTimerMS)
        {
            return m_cParam.SetLinktestTime(nTimerMS);
        }

        internal Int32 GetLinktestTime()
        {
            return m_cParam.GetLinktestTime();
        }

        internal Boolean SetReconnectionTime(Int32 nTimerMS)
        {
            return m_cParam.SetReconnectionTime(nTimerMS);
        }

        internal Int32 GetReconnectionTime()
        {
            return m_cParam.GetReconnectionTime();
        }

        internal Boolean SetRetryCount(Int32 nRetry)
        {
            return m_cParam.SetRetryCount(nRetry);
        }

        internal Int32 GetRetryCount()
        {
            return m_cParam.GetRetryCount();
        }

        /// <summary>
        /// Each pass of the worker loop waits at most 100 ms, drains the whole receive queue in
        /// arrival order, and then runs the idle step. With no traffic the idle step therefore runs
        /// about ten times a second, and more often when the event is signalled. On exit the worker
        /// clears all sessions and posts an end event for WaitEvent callers.
        /// </summary>
        private void Execute()
        {
            const int N_TIME_WAIT = 100;

            while (m_bEndFlag == false)
            {
                try
                {
                    m_cEvent.WaitOne(N_TIME_WAIT);
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, "");
                    break;
                }

                lock (m_cReceiveQueue.SyncRoot)
                {
                    while (m_cReceiveQueue.Count > 0)
                    {
                        try
                        {
                            // An exception from one packet is logged and the loop moves on, so one
                            // bad datagram does not stop the rest of the batch.
                            PacketReceived((CReceivedData)m_cReceiveQueue.Dequeue());
                        }
                        catch (Exception ex)
                        {
                            CDebugLog.EntryExceptionLog(ex, "");
                        }
                    }
                }

                OnIdle();
            }

            ClearSession();
            m_cEventBox.AddEndEvent();
        }

        /// <summary>
        /// Drops datagrams that fail CheckPacket. A known sender's packet goes to its session along
        /// with the datagram length. An unknown sender gets a new session only in passive mode,
        /// when the control flags equal SYN exactly, the SYN check passes and the manager has room.
        /// Every other packet from an unknown sender is discarded.
        /// </summary>
        private void PacketReceived(CReceivedData cReceiveData)
        {
            CUIMTPacket cPacket = new CUIMTPacket(cReceiveData.ReceivedData);
            if (!cPacket.CheckPacket())
            {
                return;
            }

            CUIMTSession cSession = null;
            lock (m_cLock)
            {
                cSession = m_cSessionMgr.Search(cReceiveData.SenderEndPoint);

                if (cSession == null)
                {
                    if (
                        (IsPassiveOpened()) &&
                        (cPacket.CtrlFlags == CUIMTPacket.SYN) &&
                        (cPacket.CheckSYNPacket()) &&
                        (m_cSessionMgr.CanAdd())
                        ) 
                    {
                        cSession = m_cSessionMgr.Create(m_cSocket, cReceiveData.SenderEndPoint);
                        cSession.PassiveOpen(cPacket);
                    }
                }
                else
                {
                    cSession.OnPacketReceived(cPacket, cReceiveData.ReceivedData.Length);
                }
            }
        }

        private void OnIdle()
        {
            lock (m_cLock)
            {
                m_cSessionMgr.OnIdle();
            }
        }

        internal Int32 GetSessionCount()
        {
            return m_cSessionMgr.GetCount();
        }

        /// <summary>
        /// Returns 0 when the port cannot be read, for example when the socket was never created.
        /// </summary>
        internal Int32 GetLocalPort()
        {
            Int32 nLocalPort = 0;
            try
            {
                nLocalPort = ((IPEndPoint)m_cSocket.Client.LocalEndPoint).Port;
            }
            catch (Exception ex)
            {
                CDebugLog.EntryExceptionLog(ex, "");
                nLocalPort = 0;
            }

            return nLocalPort;
        }

        private void ClearSession()
        {
            lock (m_cLock)
            {
                m_cSessionMgr.Clear();
            }
        }
    }
}
