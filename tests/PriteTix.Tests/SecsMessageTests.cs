/*
 * Builds SECS messages with CSecsSendMsg and reads them back with CSecsRecvMsg, covering every
 * item format, nested lists, large BIN items, BIN items taken from a file, format checks,
 * count-bound selectors and text output. Each test goes through RoundTrip, which closes the
 * message, checks the reported length against the produced bytes and parses them into a reader.
 * The reader starts on the first item, and Next steps through every item in order, list headers
 * included, returning false after the last one.
 */
using System;
using System.IO;
using PriteTix;
using Xunit;

namespace PriteTix.Tests
{
    public class SecsMessageTests
    {
        // 送信側で作成し、受信側と同じく CSecsRecvMsg で読み出す
        private static CSecsRecvMsg RoundTrip(CSecsSendMsg cSend)
        {
            // EndItem must succeed before GetMsgData is read, so a message that cannot be closed
            // fails the test here rather than in the reader.
            Assert.True(cSend.EndItem());
            byte[] abtMsg = cSend.GetMsgData();
            // GetLength has to agree with the real buffer size, so the size the sender reports and
            // the bytes it hands out cannot drift apart.
            Assert.Equal(cSend.GetLength(), abtMsg.Length);
            return new CSecsRecvMsg(ref abtMsg);
        }

        [Fact]
        public void NestedListWithEveryFormatReadsBack()
        {
            // The reader below sees these arguments as stream 1, function 13, wait bit set, device
            // ID 5 and system bytes 0x1234.
            CSecsSendMsg cSend = new CSecsSendMsg(1, 13, 1, 5, 0x1234);
            // The top list holds 5 items: A, BIN, BOO and two inner lists of 6. The first inner
            // list holds I1, I2, I4, I8, J and W, and the second holds U1, U2, U4, U8, F4 and F8.
            cSend.AddItemL(5);
            cSend.AddItemA("EQP");
            cSend.AddItemBINn(new byte[] { 0x01, 0xFE });
            cSend.AddItemBOO(1);
            cSend.AddItemL(6);
            cSend.AddItemI1(-5);
            cSend.AddItemI2(-300);
            cSend.AddItemI4n(new int[] { -70000, 70000 });
            cSend.AddItemI8(-7);
            cSend.AddItemJ(new byte[] { 0x41, 0x42, 0x43 });
            cSend.AddItemW(new ushort[] { 0x3042, 0x3044 });
            cSend.AddItemL(6);
            cSend.AddItemU1(200);
            cSend.AddItemU2n(new ushort[] { 60000, 7 });
            cSend.AddItemU4(4000000000);
            cSend.AddItemU8(0x100000002UL);
            cSend.AddItemF4(1.5f);
            cSend.AddItemF8n(new double[] { 2.25, -0.5 });

            CSecsRecvMsg cRecv = RoundTrip(cSend);
            Assert.Equal(1, cRecv.Stream);
            Assert.Equal(13, cRecv.Function);
            Assert.True(cRecv.WaitBit);
            Assert.Equal(5, cRecv.DeviceID);
            Assert.Equal(0x1234u, cRecv.SysBytes);
            // CheckFormat passes only because each declared list count matches the items that
            // follow it (compare CheckFormatRejectsListWithMissingItems).
            Assert.True(cRecv.CheckFormat());

            Assert.True(cRecv.IsItemL(5));
            Assert.True(cRecv.Next()); Assert.Equal("EQP", cRecv.GetItemA());
            Assert.True(cRecv.Next()); Assert.Equal(new byte[] { 0x01, 0xFE }, cRecv.GetItemBIN());
            Assert.True(cRecv.Next()); Assert.Equal(new byte[] { 1 }, cRecv.GetItemBOO());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemL(6));
            // GetItemI returns int values for I1, I2, I4 and I8 alike, and the I8 value -7 fits an
            // int.
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemI1(1)); Assert.Equal(new int[] { -5 }, cRecv.GetItemI());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemI2(1)); Assert.Equal(new int[] { -300 }, cRecv.GetItemI());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemI4(2)); Assert.Equal(new int[] { -70000, 70000 }, cRecv.GetItemI());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemI8(1)); Assert.Equal(new int[] { -7 }, cRecv.GetItemI());
            // The J and W items are checked only for type and element count, not for their
            // content.
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemJ(3));
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemW(2));
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemL(6));
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemU1(1)); Assert.Equal(new uint[] { 200 }, cRecv.GetItemU());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemU2(2)); Assert.Equal(new uint[] { 60000, 7 }, cRecv.GetItemU());
            // U4 and U8 are read through GetItemUL. The U8 value 0x100000002 needs 33 bits, so
            // only a ulong holds it.
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemU4(1)); Assert.Equal(new ulong[] { 4000000000 }, cRecv.GetItemUL(1));
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemU8(1)); Assert.Equal(new ulong[] { 0x100000002UL }, cRecv.GetItemUL(1));
            // The F4 value comes back as a double. 1.5 is exact in both widths, so plain equality
            // holds.
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemF4(1)); Assert.Equal(new double[] { 1.5 }, cRecv.GetItemF());
            Assert.True(cRecv.Next()); Assert.True(cRecv.IsItemF8(2)); Assert.Equal(new double[] { 2.25, -0.5 }, cRecv.GetItemF());
            // Next returns false after the last item of the deepest list, which ends the walk.
            Assert.False(cRecv.Next());
        }

        [Fact]
        public void BinLargerThanFirstBlockComesBackWhole()
        {
            // 200000 random bytes with a fixed seed is far more than the 65536 body bytes of the
            // first block, so the item has to span several blocks.
            byte[] abtData = new byte[200000];
            new Random(1).NextBytes(abtData);
            CSecsSendMsg cSend = new CSecsSendMsg(6, 11);
            Assert.True(cSend.AddItemBINn(abtData));

            CSecsRecvMsg cRecv = RoundTrip(cSend);
            Assert.True(cRecv.CheckFormat());
            Assert.Equal(abtData, cRecv.GetItemBIN(abtData.Length));
        }

        [Fact]
        public void FileBinIsAddedAndSavedBack()
        {
            string strIn = Path.GetTempFileName();
            string strOut = Path.GetTempFileName();
            try
            {
                byte[] abtData = new byte[100000];
                new Random(2).NextBytes(abtData);
                File.WriteAllBytes(strIn, abtData);
                // With the input file read-only, AddItemFileBIN must still succeed. The finally
                // block clears the attribute so File.Delete can remove the file.
                File.SetAttributes(strIn, FileAttributes.ReadOnly);

                CSecsSendMsg cSend = new CSecsSendMsg(7, 3);
                cSend.AddItemL(2);
                Assert.True(cSend.AddItemFileBIN(strIn));
                // The failed add of a missing file returns false and adds nothing: the reader
                // finds exactly the file BIN and then the A item under L(2).
                Assert.False(cSend.AddItemFileBIN(strIn + ".missing"));
                cSend.AddItemA("PPID");

                CSecsRecvMsg cRecv = RoundTrip(cSend);
                // The reader starts on the list header, so SaveItemBIN returns -1 there. On the
                // BIN item it returns the number of bytes written.
                Assert.Equal(-1, cRecv.SaveItemBIN(strOut));
                Assert.True(cRecv.Next());
                Assert.Equal(abtData.Length, cRecv.SaveItemBIN(strOut));
                Assert.Equal(abtData, File.ReadAllBytes(strOut));
                Assert.True(cRecv.Next());
                Assert.Equal("PPID", cRecv.GetItemA());
            }
            finally
            {
                File.SetAttributes(strIn, FileAttributes.Normal);
                File.Delete(strIn);
                File.Delete(strOut);
            }
        }

        [Fact]
        public void FileBinAfterFullFirstBlockIsAdded()
        {
            string strIn = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(strIn, new byte[] { 1, 2, 3 });

                // ヘッダ 14 + L 2 + BIN 3+65529 + ファイルの BIN ヘッダ 2 で最初のブロック (14 + 65536) がちょうど埋まる
                CSecsSendMsg cSend = new CSecsSendMsg(7, 3);
                cSend.AddItemL(2);
                cSend.AddItemBINn(new byte[65529]);
                // Because the file item's header ends the first block exactly, its three data
                // bytes start right at the block boundary.
                Assert.True(cSend.AddItemFileBIN(strIn));

                CSecsRecvMsg cRecv = RoundTrip(cSend);
                Assert.True(cRecv.CheckFormat());
                Assert.True(cRecv.Next());
                Assert.True(cRecv.Next());
                Assert.Equal(new byte[] { 1, 2, 3 }, cRecv.GetItemBIN());
            }
            finally
            {
                File.Delete(strIn);
            }
        }

        [Fact]
        public void CheckFormatRejectsListWithMissingItems()
        {
            CSecsSendMsg cSend = new CSecsSendMsg(1, 3);
            // The list declares 3 items but only 2 follow. CheckFormat fails, yet IsItemL still
            // reports the header's declared count.
            cSend.AddItemL(3);
            cSend.AddItemU4(1);
            cSend.AddItemU4(2);

            CSecsRecvMsg cRecv = RoundTrip(cSend);
            Assert.False(cRecv.CheckFormat());
            Assert.True(cRecv.IsItemL(3));
        }

        [Fact]
        public void CountBoundsSelectItems()
        {
            CSecsSendMsg cSend = new CSecsSendMsg(1, 1);
            cSend.AddItemA("HELLO");

            CSecsRecvMsg cRecv = RoundTrip(cSend);
            Assert.True(cRecv.IsItemA());
            // With one number the count must match exactly: 5, not 4. With two numbers it is an
            // inclusive range, so 1..5 matches and 6..10 does not. A wrong type never matches.
            Assert.True(cRecv.IsItemA(5));
            Assert.False(cRecv.IsItemA(4));
            Assert.True(cRecv.IsItemA(1, 5));
            Assert.False(cRecv.IsItemA(6, 10));
            Assert.False(cRecv.IsItemBIN(5));
            Assert.Equal("HELLO", cRecv.GetItemA(5));
            Assert.Equal("HELLO", cRecv.GetItemA(0, 10));
            // GetItemA returns null when the count is outside the range, and GetItemBIN returns
            // null on an A item.
            Assert.Null(cRecv.GetItemA(6, 10));
            Assert.Null(cRecv.GetItemBIN());
        }

        [Fact]
        public void MessageAndHeaderText()
        {
            CSecsSendMsg cSend = new CSecsSendMsg(1, 13, 1, 5, 0x1234);
            cSend.AddItemL(2);
            cSend.AddItemA("HELLO");
            cSend.AddItemU4n(new uint[] { 1, 2, 3 });

            CSecsRecvMsg cRecv = RoundTrip(cSend);
            // Items are printed in order, separated by spaces, as type(count) followed by the
            // value. Numeric arrays are joined with hyphens.
            Assert.Equal("L(2) A(5) HELLO U4(3) 1-2-3", cRecv.GetMessageText());
            // The system bytes 0x1234 are printed as eight hex digits.
            Assert.Equal("[S1F13 DeviceID=5 Wbit=ON SystemByte=00001234]", cRecv.GetHeaderText());
            // With SType set to 1 the header text drops stream, function, device ID and wait bit,
            // and keeps only the system bytes.
            cRecv.SType = 1;
            Assert.Equal("[SystemByte=00001234]", cRecv.GetHeaderText());
        }
    }
}
