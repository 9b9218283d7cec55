using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PriteTix;
using Xunit;

namespace PriteTix.Tests
{
    // 受け取ったイベントを記録する IUIMTEvent
    internal class CRecordEvent : IUIMTEvent
    {
        internal const int N_WAIT = 10000;

        internal BlockingCollection<int> m_cConnected = new BlockingCollection<int>();
        internal BlockingCollection<int> m_cDisconnected = new BlockingCollection<int>();
        internal BlockingCollection<byte[]> m_cReceived = new BlockingCollection<byte[]>();
        internal BlockingCollection<uint> m_cSendCompleted = new BlockingCollection<uint>();
        internal BlockingCollection<int> m_cIdle = new BlockingCollection<int>();

        public void OnConnected(int nHostID, int nHostPort, uint unHostIP) { m_cConnected.Add(nHostID); }
        public void OnDisconnected(int nHostID, int nHostPort, uint unHostIP, bool bSuccess) { m_cDisconnected.Add(nHostID); }
        public void OnReceived(int nHostID, byte[] abtData) { m_cReceived.Add(abtData); }
        public void OnSendCompleted(int nHostID, byte[] abtData, uint unMsgID, bool bSuccess) { if (bSuccess) m_cSendCompleted.Add(unMsgID); }
        public void OnIdle() { m_cIdle.Add(0); }

        internal static T Take<T>(BlockingCollection<T> cQueue, int nTimeoutMS = N_WAIT)
        {
            T tItem;
            Assert.True(cQueue.TryTake(out tItem, nTimeoutMS), "event did not come");
            return tItem;
        }
    }

    public class UIMTCommTests
    {
        private static byte[] BuildMsg(int nStream, int nFunc, int nWaitBit, uint unSysByte, byte[] abtBody)
        {
            CSecsSendMsg cSend = new CSecsSendMsg(nStream, nFunc, nWaitBit, 0, unSysByte);
            if (abtBody != null)
                cSend.AddItemBINn(abtBody);
            cSend.EndItem();
            return cSend.GetMsgData();
        }

        private static CUIMTComm OpenServer(CRecordEvent cEvent, int nPort = 0, int nMaxSession = 0)
        {
            CUIMTComm cServer = new CUIMTComm();
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cServer.PassiveOpen(cEvent, "127.0.0.1", nPort, nMaxSession));
            return cServer;
        }

        // 能動オープンして接続し、両側の OnConnected を待つ
        private static CUIMTComm Connect(CRecordEvent cEvent, CUIMTComm cServer, CRecordEvent cServerEvent, out int nHostID, out int nServerHostID, string strHost = "127.0.0.1")
        {
            CUIMTComm cClient = new CUIMTComm();
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.AddConnectHost(strHost, cServer.GetLocalPort(), out nHostID));
            Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cConnected));
            nServerHostID = CRecordEvent.Take(cServerEvent.m_cConnected);
            return cClient;
        }

        [Fact]
        public void ConnectsByAddressAndByName()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent1 = new CRecordEvent(), cEvent2 = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient1 = null, cClient2 = null;
            try
            {
                int nHostID, nServerHostID1, nServerHostID2;
                cClient1 = Connect(cEvent1, cServer, cServerEvent, out nHostID, out nServerHostID1);
                cClient2 = Connect(cEvent2, cServer, cServerEvent, out nHostID, out nServerHostID2, "localhost");
                Assert.NotEqual(nServerHostID1, nServerHostID2);
            }
            finally
            {
                cClient1?.Close(); cClient2?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void SendsAndAnswersBothWays()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);

                byte[] abtS1F1 = BuildMsg(1, 1, 1, 0x11, null);
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.SendMsg(nHostID, abtS1F1, 7));
                byte[] abtRecv = CRecordEvent.Take(cServerEvent.m_cReceived);
                Assert.Equal(abtS1F1, abtRecv);
                CSecsRecvMsg cRecv = new CSecsRecvMsg(ref abtRecv);
                Assert.Equal("S1F1", cRecv.GetStreamFunction());
                Assert.Equal(7u, CRecordEvent.Take(cEvent.m_cSendCompleted));

                byte[] abtS1F2 = BuildMsg(1, 2, 0, cRecv.SysBytes, new byte[] { 1, 2, 3 });
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cServer.SendMsg(nServerHostID, abtS1F2, 8));
                Assert.Equal(abtS1F2, CRecordEvent.Take(cEvent.m_cReceived));
                Assert.Equal(8u, CRecordEvent.Take(cServerEvent.m_cSendCompleted));
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void MessageLargerThanWindowArrivesWhole()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);

                byte[] abtBody = new byte[200000];
                new Random(3).NextBytes(abtBody);
                byte[] abtMsg = BuildMsg(6, 11, 0, 1, abtBody);
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.SendMsg(nHostID, abtMsg, 1));
                Assert.Equal(abtMsg, CRecordEvent.Take(cServerEvent.m_cReceived));
                Assert.Equal(1u, CRecordEvent.Take(cEvent.m_cSendCompleted));
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void CloseDisconnectsBothSidesAndReopens()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);

                cClient.Close();
                Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cDisconnected));
                Assert.Equal(nServerHostID, CRecordEvent.Take(cServerEvent.m_cDisconnected));
                Assert.False(cClient.IsOpened());

                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.AddConnectHost("127.0.0.1", cServer.GetLocalPort(), out nHostID));
                Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cConnected));
                CRecordEvent.Take(cServerEvent.m_cConnected);
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void ClientReconnectsToNewServerOnSamePort()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);
                cClient.SetReconnectionTime(300);
                cClient.SetResponseTimeout(200);
                int nPort = cServer.GetLocalPort();

                cServer.Close();
                Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cDisconnected));

                cServer = OpenServer(cServerEvent, nPort);
                Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cConnected));
                CRecordEvent.Take(cServerEvent.m_cConnected);
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void RemoveConnectHostDisconnectsOnce()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);

                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.RemoveConnectHost(nHostID));
                Assert.Equal(nServerHostID, CRecordEvent.Take(cServerEvent.m_cDisconnected));
                Assert.Equal(EUIMTResult.EUIMTResultInvalidHostID, cClient.RemoveConnectHost(nHostID));
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void LinkTestKeepsIdleSessionConnected()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent), cClient = null;
            try
            {
                int nHostID, nServerHostID;
                cClient = Connect(cEvent, cServer, cServerEvent, out nHostID, out nServerHostID);
                foreach (CUIMTComm cComm in new CUIMTComm[] { cServer, cClient })
                {
                    cComm.SetLinktestTime(200);
                    cComm.SetResponseTimeout(300);
                    cComm.SetRetryCount(1);
                }

                int nDisconnected;
                Assert.False(cEvent.m_cDisconnected.TryTake(out nDisconnected, 2000));
                Assert.Empty(cServerEvent.m_cDisconnected);

                byte[] abtMsg = BuildMsg(1, 1, 1, 2, null);
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.SendMsg(nHostID, abtMsg, 2));
                Assert.Equal(abtMsg, CRecordEvent.Take(cServerEvent.m_cReceived));
            }
            finally
            {
                cClient?.Close(); cServer.Close();
            }
        }

        [Fact]
        public void PassiveOpenAcceptsNoMoreThanMaxSessions()
        {
            CRecordEvent cServerEvent = new CRecordEvent(), cEvent1 = new CRecordEvent(), cEvent2 = new CRecordEvent();
            CUIMTComm cServer = OpenServer(cServerEvent, 0, 1), cClient1 = null, cClient2 = new CUIMTComm();
            try
            {
                int nHostID, nServerHostID;
                cClient1 = Connect(cEvent1, cServer, cServerEvent, out nHostID, out nServerHostID);

                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient2.ActiveOpen(cEvent2, "127.0.0.1", 0));
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient2.AddConnectHost("127.0.0.1", cServer.GetLocalPort(), out nHostID));
                Assert.False(cEvent2.m_cConnected.TryTake(out nHostID, 1500));
                Assert.Empty(cServerEvent.m_cConnected);
            }
            finally
            {
                cClient1?.Close(); cClient2.Close(); cServer.Close();
            }
        }

        [Fact]
        public void IdleEventComesAtItsInterval()
        {
            CRecordEvent cEvent = new CRecordEvent();
            CUIMTComm cComm = new CUIMTComm();
            cComm.SetIdleEventTimer(100);
            try
            {
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cComm.PassiveOpen(cEvent, "127.0.0.1", 0, 0));
                DateTime dtEnd = DateTime.Now.AddMilliseconds(2000);
                for (int i = 0; i < 5; i++)
                    CRecordEvent.Take(cEvent.m_cIdle, Math.Max(0, (int)(dtEnd - DateTime.Now).TotalMilliseconds));
            }
            finally
            {
                cComm.Close();
            }
        }

        [Fact]
        public void ErrorResults()
        {
            CRecordEvent cEvent = new CRecordEvent();
            CUIMTComm cServer = new CUIMTComm(), cClient = new CUIMTComm();
            UdpClient cSilent = new UdpClient(0);
            try
            {
                int nHostID;
                int nSilentPort = ((IPEndPoint)cSilent.Client.LocalEndPoint).Port;
                Assert.Equal(EUIMTResult.EUIMTResultNotOpened, cClient.SendMsg(1, new byte[14], 1));

                // 使用中のポートでは開けず、閉じたままになる
                Assert.Equal(EUIMTResult.EUIMTResultOpenErr, cServer.PassiveOpen(cEvent, "127.0.0.1", nSilentPort, 0));
                Assert.False(cServer.IsOpened());
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cServer.PassiveOpen(cEvent, "127.0.0.1", 0, 0));
                Assert.Equal(EUIMTResult.EUIMTResultAlreadyOpened, cServer.PassiveOpen(cEvent, "127.0.0.1", 0, 0));
                Assert.Equal(EUIMTResult.EUIMTResultOpenModeErr, cServer.AddConnectHost("127.0.0.1", nSilentPort, out nHostID));

                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.AddConnectHost("127.0.0.1", nSilentPort, out nHostID));
                Assert.Equal(EUIMTResult.EUIMTResultAlreadyHost, cClient.AddConnectHost("127.0.0.1", nSilentPort, out int nSameID));
                Assert.Equal(EUIMTResult.EUIMTResultDNSErr, cClient.AddConnectHost("nohost.invalid", nSilentPort, out int nDnsID));
                Assert.Equal(EUIMTResult.EUIMTResultInvalidHostID, cClient.SendMsg(nHostID + 100, new byte[14], 1));
                Assert.Equal(EUIMTResult.EUIMTResultSendErr, cClient.SendMsg(nHostID, new byte[14], 1));
            }
            finally
            {
                cClient.Close(); cServer.Close(); cSilent.Close();
            }
        }
    }
}
