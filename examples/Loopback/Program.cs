using System;
using System.Threading;
using PriteTix;

namespace Loopback
{
    /// <summary>受け取ったイベントを表示する IUIMTEvent。受動側は S1F1 に S1F2 で応答します。</summary>
    class CPrintEvent : IUIMTEvent
    {
        private string m_strName;
        /// <summary>
        /// When null, as for the active side, received messages are only printed and never
        /// answered.
        /// </summary>
        private CUIMTComm m_cAnswerComm;
        internal AutoResetEvent m_cConnected = new AutoResetEvent(false);
        internal AutoResetEvent m_cReceived = new AutoResetEvent(false);
        internal AutoResetEvent m_cDisconnected = new AutoResetEvent(false);

        internal CPrintEvent(string strName, CUIMTComm cAnswerComm)
        {
            m_strName = strName;
            m_cAnswerComm = cAnswerComm;
        }

        public void OnConnected(int nHostID, int nHostPort, uint unHostIP)
        {
            Console.WriteLine("{0}: connected, host {1} port {2}", m_strName, nHostID, nHostPort);
            m_cConnected.Set();
        }

        public void OnDisconnected(int nHostID, int nHostPort, uint unHostIP, bool bSuccess)
        {
            Console.WriteLine("{0}: disconnected, host {1}", m_strName, nHostID);
            m_cDisconnected.Set();
        }

        public void OnReceived(int nHostID, byte[] abtData)
        {
            CSecsRecvMsg cRecv = new CSecsRecvMsg(ref abtData);
            Console.WriteLine("{0}: received {1} {2}", m_strName, cRecv.GetHeaderText(), cRecv.GetMessageText());

            // Only messages with the wait bit get a reply, which keeps the stream, device ID and
            // system bytes and adds 1 to the function, so S1F1 is answered as S1F2.
            if (m_cAnswerComm != null && cRecv.WaitBit)
            {
                CSecsSendMsg cAnswer = new CSecsSendMsg(cRecv.Stream, cRecv.Function + 1, 0, cRecv.DeviceID, cRecv.SysBytes);
                cAnswer.AddItemL(2);
                cAnswer.AddItemA("MDLN");
                cAnswer.AddItemA("SOFTREV");
                cAnswer.EndItem();
                m_cAnswerComm.SendMsg(nHostID, cAnswer.GetMsgData(), 2);
            }
            // Set for every received message, answered or not, so any message reaching the active
            // side ends the wait in Main.
            m_cReceived.Set();
        }

        public void OnSendCompleted(int nHostID, byte[] abtData, uint unMsgID, bool bSuccess)
        {
        }

        public void OnIdle()
        {
        }
    }

    class Program
    {
        /// <summary>
        /// Milliseconds per wait; the error texts say 5 s and must change with it.
        /// </summary>
        private const int N_WAIT = 5000;

        static int Main()
        {
            CUIMTComm cPassive = new CUIMTComm();
            CUIMTComm cActive = new CUIMTComm();
            CPrintEvent cPassiveEvent = new CPrintEvent("passive", cPassive);
            CPrintEvent cActiveEvent = new CPrintEvent("active", null);
            string strError = null;
            int nHostID;

            // Short-circuiting opens the active side only after the passive side succeeds, and
            // AddConnectHost uses the port the passive side reports after opening with 0.
            if (cPassive.PassiveOpen(cPassiveEvent, "127.0.0.1", 0, 1) != EUIMTResult.EUIMTResultNoErr ||
                cActive.ActiveOpen(cActiveEvent, "127.0.0.1", 0) != EUIMTResult.EUIMTResultNoErr ||
                cActive.AddConnectHost("127.0.0.1", cPassive.GetLocalPort(), out nHostID) != EUIMTResult.EUIMTResultNoErr)
            {
                strError = "could not open the two sides";
            }
            else if (!cActiveEvent.m_cConnected.WaitOne(N_WAIT))
            {
                strError = "no connection within 5 s";
            }
            else
            {
                // In the argument order used in OnReceived, this is stream 1, function 1, device
                // ID 0 and system bytes 1, with no items added before EndItem.
                CSecsSendMsg cS1F1 = new CSecsSendMsg(1, 1, 1, 0, 1);
                cS1F1.EndItem();
                cActive.SendMsg(nHostID, cS1F1.GetMsgData(), 1);

                if (!cActiveEvent.m_cReceived.WaitOne(N_WAIT))
                    strError = "no S1F2 answer within 5 s";
            }

            cActive.Close();
            // The result is ignored, so a timeout here does not change the exit code.
            cPassiveEvent.m_cDisconnected.WaitOne(N_WAIT);
            cPassive.Close();

            if (strError != null)
            {
                Console.WriteLine("error: {0}", strError);
                return 1;
            }
            return 0;
        }
    }
}
