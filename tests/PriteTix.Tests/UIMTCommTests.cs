/*
 * Drives real CUIMTComm endpoints over loopback (one passive and one or more active) and watches
 * their callbacks through CRecordEvent. Each callback pushes its value into a BlockingCollection,
 * and Take waits up to N_WAIT ms, so events raised on other threads can be asserted in order.
 * CConnectedPair opens a passive endpoint on a system-chosen port, connects a client to it and
 * records the host ID each side uses. Its SendAndTake sends in either direction and checks both
 * delivery and completion. The tests cover messaging, large messages, closing and reconnecting,
 * link tests, session limits, idle events and error codes.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PriteTix;
using Xunit;

namespace PriteTix.Tests
{
    // 受け取ったイベントを記録する IUIMTEvent
    internal class CRecordEvent : IUIMTEvent
    {
        /// <summary>
        /// Default wait of 10 seconds for any expected event before Take fails.
        /// </summary>
        internal const int N_WAIT = 10000;

        internal BlockingCollection<int> m_cConnected = new BlockingCollection<int>();
        internal BlockingCollection<int> m_cDisconnected = new BlockingCollection<int>();
        internal BlockingCollection<byte[]> m_cReceived = new BlockingCollection<byte[]>();
        internal BlockingCollection<uint> m_cSendCompleted = new BlockingCollection<uint>();
        internal BlockingCollection<int> m_cIdle = new BlockingCollection<int>();

        public void OnConnected(int nHostID, int nHostPort, uint unHostIP) { m_cConnected.Add(nHostID); }
        public void OnDisconnected(int nHostID, int nHostPort, uint unHostIP, bool bSuccess) { m_cDisconnected.Add(nHostID); }
        public void OnReceived(int nHostID, byte[] abtData) { m_cReceived.Add(abtData); }
        /// <summary>
        /// Only successful sends are recorded, so a failed send shows up as a Take timeout rather
        /// than as a value.
        /// </summary>
        public void OnSendCompleted(int nHostID, byte[] abtData, uint unMsgID, bool bSuccess) { if (bSuccess) m_cSendCompleted.Add(unMsgID); }
        public void OnIdle() { m_cIdle.Add(0); }

        /// <summary>
        /// TryTake blocks up to the timeout, and the assert fails with "event did not come" if the
        /// queue stays empty.
        /// </summary>
        internal static T Take<T>(BlockingCollection<T> cQueue, int nTimeoutMS = N_WAIT)
        {
            T tItem;
            Assert.True(cQueue.TryTake(out tItem, nTimeoutMS), "event did not come");
            return tItem;
        }
    }

    // 127.0.0.1 で接続した受動側と能動側。Dispose で両方を閉じる
    internal class CConnectedPair : IDisposable
    {
        internal CRecordEvent m_cServerEvent = new CRecordEvent();
        internal CRecordEvent m_cEvent = new CRecordEvent();
        internal CUIMTComm m_cServer = new CUIMTComm();
        internal CUIMTComm m_cClient = new CUIMTComm();
        internal int m_nHostID;
        internal int m_nServerHostID;

        /// <summary>
        /// nMaxSession is passed unchanged to PassiveOpen, and
        /// PassiveOpenAcceptsNoMoreThanMaxSessions passes 1.
        /// </summary>
        internal CConnectedPair(int nMaxSession = 0)
        {
            // A using block never disposes an object whose constructor threw, so both endpoints
            // are closed here before the exception is rethrown.
            try
            {
                OpenServer(0, nMaxSession);
                m_nHostID = Connect(m_cClient, m_cEvent, "127.0.0.1");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal void OpenServer(int nPort, int nMaxSession = 0)
        {
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, m_cServer.PassiveOpen(m_cServerEvent, "127.0.0.1", nPort, nMaxSession));
        }

        // 能動オープンしてサーバへ接続し、両側の OnConnected を待つ
        internal int Connect(CUIMTComm cClient, CRecordEvent cEvent, string strHost)
        {
            int nHostID;
            // The client binds a system-chosen local port on 127.0.0.1. strHost only decides the
            // address or name used to reach the server.
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.AddConnectHost(strHost, m_cServer.GetLocalPort(), out nHostID));
            // The client's OnConnected must carry the ID that AddConnectHost returned. The
            // server-side ID is stored in m_nServerHostID, which each Connect overwrites.
            Assert.Equal(nHostID, CRecordEvent.Take(cEvent.m_cConnected));
            m_nServerHostID = CRecordEvent.Take(m_cServerEvent.m_cConnected);
            return nHostID;
        }

        // 送信し、相手が同じバイト列を受け取り、送信側に OnSendCompleted が来ることを確かめる
        internal byte[] SendAndTake(bool bFromClient, byte[] abtMsg, uint unMsgID)
        {
            CUIMTComm cFrom = bFromClient ? m_cClient : m_cServer;
            CRecordEvent cFromEvent = bFromClient ? m_cEvent : m_cServerEvent;
            CRecordEvent cToEvent = bFromClient ? m_cServerEvent : m_cEvent;
            // Each side addresses the other by its own ID: the client uses m_nHostID and the
            // server uses m_nServerHostID.
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cFrom.SendMsg(bFromClient ? m_nHostID : m_nServerHostID, abtMsg, unMsgID));
            byte[] abtRecv = CRecordEvent.Take(cToEvent.m_cReceived);
            Assert.Equal(abtMsg, abtRecv);
            // Receive and completion go to separate queues that buffer events, so taking the
            // receive first cannot lose an earlier completion.
            Assert.Equal(unMsgID, CRecordEvent.Take(cFromEvent.m_cSendCompleted));
            return abtRecv;
        }

        public void Dispose()
        {
            m_cClient.Close();
            m_cServer.Close();
        }
    }

    public class UIMTCommTests
    {
        private static byte[] BuildMsg(int nStream, int nFunc, int nWaitBit, uint unSysByte, byte[] abtBody)
        {
            // Device ID is 0. The body is a single BIN item, or no item when abtBody is null.
            CSecsSendMsg cSend = new CSecsSendMsg(nStream, nFunc, nWaitBit, 0, unSysByte);
            if (abtBody != null)
                cSend.AddItemBINn(abtBody);
            cSend.EndItem();
            return cSend.GetMsgData();
        }

        // 別の相手が nPort へデータグラムを送り続けている間に aAction を行う。
        // 受信コールバックはデータが待っている間入れ子で呼ばれ続けるため、開いた後に届く数は 500 に抑える
        private static void SendWhile(int nPort, Action aAction)
        {
            using (UdpClient cPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int nSent = 0;
                IPEndPoint cTo = new IPEndPoint(IPAddress.Loopback, nPort);
                byte[] abtData = new byte[16];
                Thread cSender = new Thread(() =>
                {
                    // Each Volatile.Write publishes progress so the spinning thread sees the count
                    // without caching it.
                    for (int i = 1; i <= 2500; i++)
                    {
                        cPeer.Send(abtData, abtData.Length, cTo);
                        Volatile.Write(ref nSent, i);
                    }
                });
                cSender.Start();
                // The action starts once 2000 of the 2500 datagrams are out, so the rest arrive
                // while it runs.
                SpinWait.SpinUntil(() => Volatile.Read(ref nSent) >= 2000);
                aAction();
                // The sender thread is joined before the UdpClient is disposed, so it never sends
                // on a closed socket.
                cSender.Join();
            }
        }

        [Fact]
        public void ConnectsByAddressAndByName()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                CUIMTComm cClient2 = new CUIMTComm();
                try
                {
                    int nServerHostID1 = cPair.m_nServerHostID;
                    cPair.Connect(cClient2, new CRecordEvent(), "localhost");
                    // A second client that connects by name gets a new server-side host ID, which
                    // replaces m_nServerHostID.
                    Assert.NotEqual(nServerHostID1, cPair.m_nServerHostID);
                }
                finally
                {
                    cClient2.Close();
                }
            }
        }

        [Fact]
        public void SendsAndAnswersBothWays()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // The client sends S1F1 with the wait bit and system bytes 0x11. The server's S1F2
                // reply reuses the request's SysBytes with the wait bit off.
                byte[] abtRecv = cPair.SendAndTake(true, BuildMsg(1, 1, 1, 0x11, null), 7);
                CSecsRecvMsg cRecv = new CSecsRecvMsg(ref abtRecv);
                Assert.Equal("S1F1", cRecv.GetStreamFunction());

                cPair.SendAndTake(false, BuildMsg(1, 2, 0, cRecv.SysBytes, new byte[] { 1, 2, 3 }), 8);
            }
        }

        [Fact]
        public void MessageLargerThanWindowArrivesWhole()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // A 200000-byte body is far larger than one block, so delivery depends on
                // reassembly.
                byte[] abtBody = new byte[200000];
                new Random(3).NextBytes(abtBody);
                cPair.SendAndTake(true, BuildMsg(6, 11, 0, 1, abtBody), 1);
            }
        }

        [Fact]
        public void MessageOfMoreThan32767SegmentsArrivesWhole()
        {
            // 1400 バイトのセグメントで 32768 個を超える電文。止まった通信スレッドでは Close が戻らないため、届いた時だけ閉じる
            CConnectedPair cPair = new CConnectedPair();
            // 1400 × 32768 + 1 = 45,875,201 bytes, which needs 32768 full segments plus a 32769th
            // holding one byte. The bytes are sent raw, not built with CSecsSendMsg.
            byte[] abtMsg = new byte[1400 * 32768 + 1];
            new Random(4).NextBytes(abtMsg);
            cPair.SendAndTake(true, abtMsg, 1);
            cPair.Dispose();
        }

        [Fact]
        public void CloseDisconnectsBothSidesAndReopens()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // Closing the client raises OnDisconnected on both sides, each with the host ID it
                // knows the other by.
                cPair.m_cClient.Close();
                Assert.Equal(cPair.m_nHostID, CRecordEvent.Take(cPair.m_cEvent.m_cDisconnected));
                Assert.Equal(cPair.m_nServerHostID, CRecordEvent.Take(cPair.m_cServerEvent.m_cDisconnected));
                Assert.False(cPair.m_cClient.IsOpened());

                // The same CUIMTComm can be opened and connected again after Close.
                cPair.Connect(cPair.m_cClient, cPair.m_cEvent, "127.0.0.1");
            }
        }

        [Fact]
        public void ClientReconnectsToNewServerOnSamePort()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // Short reconnection and response times let the client's retries reach the new
                // server well within Take's wait.
                cPair.m_cClient.SetReconnectionTime(300);
                cPair.m_cClient.SetResponseTimeout(200);
                int nPort = cPair.m_cServer.GetLocalPort();

                cPair.m_cServer.Close();
                Assert.Equal(cPair.m_nHostID, CRecordEvent.Take(cPair.m_cEvent.m_cDisconnected));

                // The new server reuses the old port. The client still holds its host entry and
                // reconnects by itself, reporting the same host ID.
                cPair.m_cServer = new CUIMTComm();
                // 開く途中に別の相手から届いたデータグラムで受信が止まらない
                SendWhile(nPort, () => cPair.OpenServer(nPort));
                Assert.Equal(cPair.m_nHostID, CRecordEvent.Take(cPair.m_cEvent.m_cConnected));
                CRecordEvent.Take(cPair.m_cServerEvent.m_cConnected);
            }
        }

        [Fact]
        public void RemoveConnectHostDisconnectsOnce()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // Removing the host disconnects the server side. A second removal of the same ID
                // returns InvalidHostID.
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cPair.m_cClient.RemoveConnectHost(cPair.m_nHostID));
                Assert.Equal(cPair.m_nServerHostID, CRecordEvent.Take(cPair.m_cServerEvent.m_cDisconnected));
                Assert.Equal(EUIMTResult.EUIMTResultInvalidHostID, cPair.m_cClient.RemoveConnectHost(cPair.m_nHostID));
            }
        }

        [Fact]
        public void LinkTestKeepsIdleSessionConnected()
        {
            using (CConnectedPair cPair = new CConnectedPair())
            {
                // 能動側だけが短いリンクテストを送る。受動側の応答が無ければ、既定の応答タイムアウト (1000ms) と再送で切断される
                cPair.m_cClient.SetLinktestTime(200);

                int nDisconnected;
                // No disconnect may arrive within 2500 ms on either side, and the session must
                // still carry a message afterwards.
                Assert.False(cPair.m_cEvent.m_cDisconnected.TryTake(out nDisconnected, 2500));
                Assert.Empty(cPair.m_cServerEvent.m_cDisconnected);

                byte[] abtMsg = BuildMsg(1, 1, 1, 2, null);
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cPair.m_cClient.SendMsg(cPair.m_nHostID, abtMsg, 2));
                Assert.Equal(abtMsg, CRecordEvent.Take(cPair.m_cServerEvent.m_cReceived));
            }
        }

        [Fact]
        public void PassiveOpenAcceptsNoMoreThanMaxSessions()
        {
            // With at most one session, the second client gets no OnConnected within 1500 ms. The
            // server's queue stays empty because the first connect event was already taken.
            using (CConnectedPair cPair = new CConnectedPair(1))
            {
                CRecordEvent cEvent2 = new CRecordEvent();
                CUIMTComm cClient2 = new CUIMTComm();
                try
                {
                    int nHostID;
                    Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient2.ActiveOpen(cEvent2, "127.0.0.1", 0));
                    Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient2.AddConnectHost("127.0.0.1", cPair.m_cServer.GetLocalPort(), out nHostID));
                    Assert.False(cEvent2.m_cConnected.TryTake(out nHostID, 1500));
                    Assert.Empty(cPair.m_cServerEvent.m_cConnected);
                }
                finally
                {
                    cClient2.Close();
                }
            }
        }

        [Fact]
        public void IdleEventComesAtItsInterval()
        {
            CRecordEvent cEvent = new CRecordEvent();
            CUIMTComm cComm = new CUIMTComm();
            // The idle interval is set before opening. Five events must arrive within a shared
            // 2000 ms deadline: each Take gets the remaining time, floored at 0.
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
            // cSilent holds a UDP port that never answers. It serves both as a port already in use
            // and as a host that does not respond.
            UdpClient cSilent = new UdpClient(0);
            try
            {
                int nHostID;
                int nSilentPort = ((IPEndPoint)cSilent.Client.LocalEndPoint).Port;
                // SendMsg before any open returns NotOpened.
                Assert.Equal(EUIMTResult.EUIMTResultNotOpened, cClient.SendMsg(1, new byte[14], 1));

                // 使用中のポートでは開けず、閉じたままになる
                Assert.Equal(EUIMTResult.EUIMTResultOpenErr, cServer.PassiveOpen(cEvent, "127.0.0.1", nSilentPort, 0));
                Assert.False(cServer.IsOpened());
                // After the failed open the same object opens on a free port. A second open
                // returns AlreadyOpened, and AddConnectHost on a passive endpoint returns
                // OpenModeErr.
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cServer.PassiveOpen(cEvent, "127.0.0.1", 0, 0));
                Assert.Equal(EUIMTResult.EUIMTResultAlreadyOpened, cServer.PassiveOpen(cEvent, "127.0.0.1", 0, 0));
                Assert.Equal(EUIMTResult.EUIMTResultOpenModeErr, cServer.AddConnectHost("127.0.0.1", nSilentPort, out nHostID));

                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
                Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.AddConnectHost("127.0.0.1", nSilentPort, out nHostID));
                // Adding the same address and port again returns AlreadyHost. The reserved
                // .invalid name fails to resolve and returns DNSErr.
                Assert.Equal(EUIMTResult.EUIMTResultAlreadyHost, cClient.AddConnectHost("127.0.0.1", nSilentPort, out int nSameID));
                Assert.Equal(EUIMTResult.EUIMTResultDNSErr, cClient.AddConnectHost("nohost.invalid", nSilentPort, out int nDnsID));
                // An unknown host ID returns InvalidHostID. The silent host never connected, so
                // sending to it returns SendErr.
                Assert.Equal(EUIMTResult.EUIMTResultInvalidHostID, cClient.SendMsg(nHostID + 100, new byte[14], 1));
                Assert.Equal(EUIMTResult.EUIMTResultSendErr, cClient.SendMsg(nHostID, new byte[14], 1));
            }
            finally
            {
                cClient.Close(); cServer.Close(); cSilent.Close();
            }
        }

        [Fact]
        public void SocketSendErrorDoesNotHang()
        {
            // ポート 0 へはソケットが送信を拒む。再送し続けずにシステムエラーとして終わる
            CRecordEvent cEvent = new CRecordEvent();
            CUIMTComm cClient = new CUIMTComm();
            Assert.Equal(EUIMTResult.EUIMTResultNoErr, cClient.ActiveOpen(cEvent, "127.0.0.1", 0));
            // AddConnectHost runs on a task so a hang shows up as a failed Wait instead of a test
            // that never ends. No OnConnected may follow.
            Task<EUIMTResult> cAdd = Task.Run(() => cClient.AddConnectHost("127.0.0.1", 0, out int nHostID));
            Assert.True(cAdd.Wait(5000), "AddConnectHost did not return");
            Assert.Empty(cEvent.m_cConnected);
            cClient.Close();
        }
    }
}
