/*
 * Runs the event side of a CUIMTCommThread. After a successful active or passive open, it starts a
 * Task that loops on WaitEvent and passes connect, disconnect, receive and send-complete events to
 * the IUIMTEvent handler, calling OnIdle about once per idle period in between. Host, send and
 * timer calls go straight through to the CUIMTCommThread. Close shuts the connection first and
 * then waits for the loop, which ends only on the end event.
 */
using System;
using System.Threading.Tasks;

namespace PriteTix
{
	internal class CUIMTCommImpl : IDisposable
	{
		private const int N_IDLE_TIMER = 1000;

		private CUIMTCommThread m_cComm;
		private Task m_cThread;
		private IUIMTEvent m_iEvent;
		private int m_nIdleTimer;

		internal CUIMTCommImpl()
		{
			m_cComm = new CUIMTCommThread();
			m_iEvent = null;
			m_nIdleTimer = N_IDLE_TIMER;
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Any value of zero or below is stored as -1, which Execute treats as no idle callbacks.
		/// </summary>
		internal void SetIdleEventTimer(int nIdleTimer)
		{
			if (nIdleTimer != m_nIdleTimer)
			{
				if (nIdleTimer <= 0)
					nIdleTimer = -1;

				m_nIdleTimer = nIdleTimer;
			}
		}

		internal EUIMTResult ActiveOpen(IUIMTEvent iEvent, String strBindIP, int nBindPort)
		{
			EUIMTResult eRet = m_cComm.ActiveOpen(strBindIP, nBindPort);
			if (EUIMTResult.EUIMTResultNoErr == eRet)
			{
				// The handler is stored before the task starts because Execute calls it without a
				// null check.
				m_iEvent = iEvent;
				m_cThread = new Task(this.Execute);

				if (null != m_cThread)
				{
					try
					{
						m_cThread.Start();
					}
					catch (Exception ex)
					{
						String strLog = String.Format("Connect = {0}:{1}", strBindIP, nBindPort);
						CDebugLog.EntryExceptionLog(ex, strLog);
						m_cThread = null;
					}
				}

				// If the task could not start, the newly opened connection is closed again and
				// EUIMTResultSysErr is returned, so success is reported only with a running loop.
				if (null == m_cThread)
				{
					m_cComm.Close();
					eRet = EUIMTResult.EUIMTResultSysErr;
				}
			}

			return eRet;
		}

		internal EUIMTResult PassiveOpen(IUIMTEvent iEvent, String strBindIP, int nBindPort, int nMaxSessionCount)
		{
			EUIMTResult eRet = m_cComm.PassiveOpen(strBindIP, nBindPort, nMaxSessionCount);
			if (EUIMTResult.EUIMTResultNoErr == eRet)
			{
				m_iEvent = iEvent;
				m_cThread = new Task(this.Execute);

				if (null != m_cThread)
				{
					try
					{
						m_cThread.Start();
					}
					catch (Exception ex)
					{
						String strLog = String.Format("Connect = {0}:{1}", strBindIP, nBindPort);
						CDebugLog.EntryExceptionLog(ex, strLog);
						m_cThread = null;
					}
				}

				if (null == m_cThread)
				{
					m_cComm.Close();
					eRet = EUIMTResult.EUIMTResultSysErr;
				}
			}

			return eRet;
		}

		/// <summary>
		/// The order matters: the connection is closed before Wait, and Wait returns only after
		/// Execute leaves its loop on EUIMTEventEndEvent. Errors from Wait or Dispose are only
		/// logged, and the result is always EUIMTResultNoErr.
		/// </summary>
		internal EUIMTResult Close()
		{
			if (m_cComm.IsOpened())
				m_cComm.Close();

			if (null != m_cThread)
			{
				try
				{
					m_cThread.Wait();
					m_cThread.Dispose();
				}
				catch (Exception ex)
				{
					CDebugLog.EntryExceptionLog(ex);
				}

				m_cThread = null;
			}

			m_iEvent = null;

			return EUIMTResult.EUIMTResultNoErr;
		}

		internal bool IsOpened()
		{
			return m_cComm.IsOpened();
		}

		private void Execute()
		{
			// An idle setting of -1 becomes uint.MaxValue here; otherwise the first wait lasts one
			// full idle period.
			uint unTimeout = (uint)m_nIdleTimer;
			int nPrevTime = Environment.TickCount;
			bool bExecute = true;

			while (bExecute)
			{
				try
				{
					CUIMTEvent.UUIMTEvent uEvent = new CUIMTEvent.UUIMTEvent();

					// When WaitEvent returns false nothing is dispatched, but the idle check below
					// still runs, so OnIdle can fire with no traffic.
					if (m_cComm.WaitEvent(ref uEvent, unTimeout))
					{
						switch (uEvent.eEventCode)
						{
							case CUIMTEvent.EEvent.EUIMTEventConnected:
							{
								CUIMTEvent.SConneceted sConnected = (CUIMTEvent.SConneceted)uEvent;
								m_iEvent.OnConnected(sConnected.nHostID, sConnected.nHostPort, sConnected.unHostIP);
								break;
							}

							case CUIMTEvent.EEvent.EUIMTEventDisconnected:
							{
								CUIMTEvent.SDisconnected sDisconnected = (CUIMTEvent.SDisconnected)uEvent;
								m_iEvent.OnDisconnected(sDisconnected.nHostID, sDisconnected.nHostPort, sDisconnected.unHostIP, sDisconnected.bSuccess);
								break;
							}

							case CUIMTEvent.EEvent.EUIMTEventReceived:
							{
								CUIMTEvent.SReceived sReceived = (CUIMTEvent.SReceived)uEvent;
								m_iEvent.OnReceived(sReceived.nHostID, sReceived.abData);
								break;
							}

							case CUIMTEvent.EEvent.EUIMTEventSendCompleted:
							{
								CUIMTEvent.SSendCompleted sSndComplete = (CUIMTEvent.SSendCompleted)uEvent;
								m_iEvent.OnSendCompleted(sSndComplete.nHostID, sSndComplete.abData, sSndComplete.unMsgID, sSndComplete.bSuccess);
								break;
							}

							case CUIMTEvent.EEvent.EUIMTEventEndEvent:
							{
								bExecute = false;
								break;
							}
						}
					}

					// Example with a 1000 ms period: a wake after 300 ms sets the next wait to 700
					// ms. A wake at 1030 ms calls OnIdle, restarts the period from now and waits
					// 970 ms to absorb the 30 ms overshoot. A wake at 2000 ms gives 0, which is
					// clamped to 1 ms.
					if (m_nIdleTimer != -1)
					{
						if (bExecute)
						{
							int nCurTime = Environment.TickCount;
							int nPassTime = nCurTime - nPrevTime;
							if (nPassTime >= m_nIdleTimer)
							{
								nPrevTime = nCurTime;
								int nNewTimeout = m_nIdleTimer - (nPassTime - m_nIdleTimer);
								if (nNewTimeout <= 0)
									unTimeout = 1;
								else
									unTimeout = (uint)nNewTimeout;
								m_iEvent.OnIdle();
							}
							else
							{
								unTimeout = (uint)(m_nIdleTimer - nPassTime);
							}
						}
					}
				}
				catch (Exception e)
				{
					// An exception from a cast or a handler is logged and the loop carries on;
					// only the end event stops it.
					CDebugLog.EntryExceptionLog(e);
				}
			}
		}

		/// <summary>
		/// This and the members after it forward to m_cComm unchanged, with no open-state check
		/// here.
		/// </summary>
		internal EUIMTResult AddConnectHost(String strHostName, int nHostPort, out int nHostID)
		{
			return m_cComm.AddConnectHost(strHostName, nHostPort, out nHostID);
		}

		internal EUIMTResult RemoveConnectHost(int nHostID)
		{
			return m_cComm.RemoveConnectHost(nHostID);
		}

		internal void ClearConnectHost()
		{
			m_cComm.ClearConnectHost();
		}

		internal EUIMTResult SendMsg(int nHostID, byte[] abtData, uint unMsgID)
		{
			return m_cComm.SendMsg(nHostID, abtData, unMsgID);
		}

		internal int GetLocalPort()
		{
			return m_cComm.GetLocalPort();
		}

		internal bool SetResponseTimeout(int nTimeoutMS)
		{
			return m_cComm.SetResponseTimeout(nTimeoutMS);
		}

		internal int GetResponseTimeout()
		{
			return m_cComm.GetResponseTimeout();
		}

		internal bool SetLinktestTime(int nTimerMS)
		{
			return m_cComm.SetLinktestTime(nTimerMS);
		}

		internal int GetLinktestTime()
		{
			return m_cComm.GetLinktestTime();
		}

		internal bool SetReconnectionTime(int nTimerMS)
		{
			return m_cComm.SetReconnectionTime(nTimerMS);
		}

		internal int GetReconnectionTime()
		{
			return m_cComm.GetReconnectionTime();
		}

		internal bool SetRetryCount(int nRetry)
		{
			return m_cComm.SetRetryCount(nRetry);
		}

		internal int GetRetryCount()
		{
			return m_cComm.GetRetryCount();
		}

		internal int GetSessionCount()
		{
			return m_cComm.GetSessionCount();
		}
	}
}
