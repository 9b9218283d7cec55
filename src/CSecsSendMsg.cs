/*
 * Builds one outgoing SECS message as a byte array in a CSecsMemoryList. The constructor writes a
 * 14-byte header. Each add call appends one item as a format byte, one to three length bytes and
 * its data with the most significant byte first. EndItem then fixes the array and writes the
 * length into its first four bytes. The value-taking adds convert their input into a byte array
 * and pass it to AddItem, which sizes the item and calls AddFormat before writing the data;
 * AddItemL and AddItemFileBIN call AddFormat directly. Items are stored in call order, so a list
 * header from AddItemL must be followed by the adds for its children, and all adds must come
 * before EndItem.
 */
using System;

namespace PriteTix
{
    /// <summary>
    /// SECS送信メッセージ作成用のクラスです。
    /// </summary>
    public class CSecsSendMsg
    {
        /// <summary>Memoryクラス。</summary>
        private CSecsMemoryList m_cMemory;
        /// <summary>作成された電文のバイナリデータ。</summary>
        private byte[] m_abtMsg;

        /// <summary>
        /// コンストラクター
        /// 送信メッセージを作成する際に使用します。
        /// </summary>
        /// <param name="nStream">Streamコード。</param>
        /// <param name="nFunc">Functionコード。</param>
        /// <param name="nWaitBit">WaitBitの要/不要(0:不要。それ以外:要)。</param>
        /// <param name="unDeviceID">DeviceID。</param>
        /// <param name="unSysByte">SysByte。</param>
        /// <param name="nInitAllocSize">確保するメモリの初期サイズ</param>
        public CSecsSendMsg(int nStream, int nFunc, int nWaitBit = 0, uint unDeviceID = 0, uint unSysByte = 0, int nInitAllocSize = 65536)
        {
            // m_abtMsg stays null until EndItem succeeds; GetMsgData returns it as it is, and
            // EndItem uses the null to tell whether the message has already been built.
            m_abtMsg = null;
            // The capacity adds 14 to the requested size for the header written below, so
            // nInitAllocSize covers item bytes only; e.g. the default 65536 passes 65550.
            m_cMemory = new CSecsMemoryList(14 + nInitAllocSize);


            //ヘッダ作成＆登録//
            CSecsHead cHead = new CSecsHead();
            // The real message length is only known after the last item, so EndItem later
            // overwrites bytes 0 to 3 of the buffer with it.
            cHead.Length = CSecsHead.SECS_HEADER_LENGTH;
            // Stream and Function are cast to byte, so only values 0 to 255 survive unchanged;
            // e.g. 257 becomes 1.
            cHead.Stream = (byte)nStream;
            // Any nonzero nWaitBit, negative values included, sets the wait bit.
            cHead.WaitBit = nWaitBit == 0 ? false : true;
            cHead.Function = (byte)nFunc;
            // Only the low 16 bits of unDeviceID are kept, while unSysByte is passed on whole.
            cHead.DeviceID = (ushort)unDeviceID;
            cHead.SysBytes = unSysByte;
            byte[] abtHead = cHead.ShowHeaderByte();
            // Exactly 14 header bytes are copied and the first four are the ones EndItem
            // overwrites, so the first item starts at offset 14.
            m_cMemory.Write(abtHead, 14, false);
        }

        /// <summary>
        /// SECSItemのリストタイプを追加する際に使用します。
        /// </summary>
        /// <param name="nCount">含まれるSECSItemの数(0～16777215)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemL(int nCount)
        {
            //登録//
            return AddFormat(CSecsCommon.ESecsItemType.ITEM_L, nCount);
        }

        /// <summary>
        /// SECSItemのBINARYタイプを追加する際に使用します。1バイトの場合。
        /// </summary>
        /// <param name="btData">符号なし1バイト</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemBIN(byte btData)
        {
            //一時領域に保存//
            byte[] abtData = new byte[1];
            // A single byte still goes into an array because AddItem writes from a byte array; the
            // item count passed on is 1.
            abtData[0] = btData;

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_BIN, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのBINARYタイプを追加する際に使用します。
        /// </summary>
        /// <param name="abtData">追加するデータ(0～16777215)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemBINn(byte[] abtData)
        {
            // The array is written as it is, so its length is the element count; a null array
            // throws here before anything is written.
            return AddItem(CSecsCommon.ESecsItemType.ITEM_BIN, abtData.Length, ref abtData);
        }

        /// <summary>
        /// SECSItemのBINARYタイプを追加する際に使用します。ファイルを指定します。
        /// </summary>
        /// <param name="strFilePath">追加するファイル。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemFileBIN(string strFilePath)
        {
            //変数定義//
            bool bResult = false;

            // Any exception from opening or reading the file, such as a missing path, is logged
            // with the file name and turned into a false result instead of propagating.
            try
            {
                //ファイル読み込み//
                using (System.IO.FileStream scFileStream = new System.IO.FileStream(strFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    //リーダー//
                    using (System.IO.BinaryReader scReader = new System.IO.BinaryReader(scFileStream))
                    {
                        // The file length becomes the item length. A file above 16777215 bytes is
                        // rejected by AddFormat and nothing is written. If AddFormat succeeds and
                        // WriteFromFile then fails, the format bytes stay in the buffer.
                        int nFileSize = (int)scFileStream.Length;

                        //登録//
                        if (AddFormat(CSecsCommon.ESecsItemType.ITEM_BIN, nFileSize))
                        {
                            //ImportFileを書き込み//
                            bResult = m_cMemory.WriteFromFile(scReader, nFileSize);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                //追加情報//
                string strExceptMsg = string.Format("FileName={0}", strFilePath);

                //例外を記録//
                CDebugLog.EntryExceptionLog(ex, strExceptMsg);

                //失敗//
                bResult = false;
            }

            //結果を返却//
            return bResult;
        }

        /// <summary>
        /// SECSItemのBOOLタイプを追加する際に使用します。trueとfalseを記録できます。
        /// </summary>
        /// <param name="btData">真偽を表す値(0のときfalse。それ以外はtrue)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemBOO(byte btData)
        {
            //一時保存//
            byte[] abtData = new byte[1];
            // The byte is stored unchanged; the zero or nonzero meaning is left to the receiver.
            abtData[0] = btData;

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_BOO, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのBOOLタイプを追加する際に使用します。trueとfalseを記録できます。
        /// </summary>
        /// <param name="abtData">真偽を表す値の連続リスト(0のときfalse。それ以外はtrue)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemBOOn(byte[] abtData)
        {
            // Each array element becomes one boolean value of one byte, stored unchanged.
            return AddItem(CSecsCommon.ESecsItemType.ITEM_BOO, abtData.Length, ref abtData);
        }

        /// <summary>
        /// SECSItemのASCIIタイプを追加する際に使用します。
        /// </summary>
        /// <param name="strData">追加するASCII文字列(0～16777215バイト)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemA(string strData)
        {
            //文字列長取得//
            int nCount = strData.Length;

            //ASCIIコード長分のbyte配列を定義//
            byte[] abtData = new byte[nCount];

            //8bitのASCIIコードで処理する//
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                // Each UTF-16 char is narrowed to its low 8 bits, so 'A' (0x41) is stored as 0x41
                // but characters above U+00FF lose their high byte; the item count equals the
                // string length.
                abtData[nLoop] = (byte)strData[nLoop];
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_A, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのJ-ASCIIタイプを追加する際に使用します。
        /// </summary>
        /// <param name="abtData">追加するJ-ASCII文字リスト(0～16777215バイト)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemJ(byte[] abtData)
        {
            // The bytes pass through unchanged; no character conversion takes place for this type.
            return AddItem(CSecsCommon.ESecsItemType.ITEM_J, abtData.Length, ref abtData);
        }

        /// <summary>
        /// SECSItemのTWO-BYTE CHARACTERタイプを追加する際に使用します。
        /// </summary>
        /// <param name="awData">追加するTWO-BYTE CHARACTERリスト(0～16777215バイト)。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemW(ushort[] awData)
        {
            //データ数を取得//
            int nCount = awData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[nCount * 2];

            // Each ushort is split high byte first, e.g. 0x3042 becomes 30 42. nCount is the
            // number of characters, which AddItem scales to a byte length through the size table.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //上位1バイト保存//
                abtData[2 * nLoop] = (byte)((awData[nLoop] >> 8) & 0xff);

                //下位1バイト保存//
                abtData[2 * nLoop + 1] = (byte)((awData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_W, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT8タイプを追加する際に使用します。64ビット符号付整数1個が登録できます。
        /// </summary>
        /// <param name="lData">64ビット符号付整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI8(long lData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8];

            //データ変換//
            abtData[0] = (byte)((lData >> 56) & 0xff);
            // Bytes are stored most significant first. E.g. 1 becomes 00 00 00 00 00 00 00 01 and
            // -1 gives eight FF bytes, since the mask keeps one byte after each arithmetic shift.
            abtData[1] = (byte)((lData >> 48) & 0xff);
            abtData[2] = (byte)((lData >> 40) & 0xff);
            abtData[3] = (byte)((lData >> 32) & 0xff);
            abtData[4] = (byte)((lData >> 24) & 0xff);
            abtData[5] = (byte)((lData >> 16) & 0xff);
            abtData[6] = (byte)((lData >> 8) & 0xff);
            abtData[7] = (byte)((lData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I8, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT4タイプを追加する際に使用します。32ビット符号付整数1個が登録できます。
        /// </summary>
        /// <param name="nData">32ビット符号付整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI4(int nData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4];

            //データ変換//
            abtData[0] = (byte)((nData >> 24) & 0xff);
            // The same order on four bytes: 0x12345678 is stored as 12 34 56 78, and -2 as FF FF
            // FF FE.
            abtData[1] = (byte)((nData >> 16) & 0xff);
            abtData[2] = (byte)((nData >> 8) & 0xff);
            abtData[3] = (byte)((nData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I4, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT2タイプを追加する際に使用します。16ビット符号付整数1個が登録できます。
        /// </summary>
        /// <param name="sData">16ビット符号付整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI2(short sData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[2];

            //データ変換//
            abtData[0] = (byte)((sData >> 8) & 0xff);
            // sData is widened to int before shifting, so a negative value keeps its sign bits and
            // the mask picks the right byte; e.g. -256 (0xFF00) becomes FF 00.
            abtData[1] = (byte)((sData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I2, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT1タイプを追加する際に使用します。8ビット符号付整数1個が登録できます。
        /// </summary>
        /// <param name="btData">8ビット符号付整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI1(sbyte btData)
        {
            //一時領域に保存//
            byte[] abtData = new byte[1];
            // The cast keeps the bit pattern, so -1 is stored as 0xFF.
            abtData[0] = (byte)btData;

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I1, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT8タイプを追加する際に使用します。64ビット符号付整数の連続データが登録できます。
        /// </summary>
        /// <param name="alData">64ビット符号付整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI8n(long[] alData)
        {
            //データ数を取得//
            int nCount = alData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8 * nCount];

            // Each value takes the eight bytes starting at 8 * nLoop, most significant first. The
            // count passed on is the number of values, not bytes.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[8 * nLoop] = (byte)((alData[nLoop] >> 56) & 0xff);
                abtData[8 * nLoop + 1] = (byte)((alData[nLoop] >> 48) & 0xff);
                abtData[8 * nLoop + 2] = (byte)((alData[nLoop] >> 40) & 0xff);
                abtData[8 * nLoop + 3] = (byte)((alData[nLoop] >> 32) & 0xff);
                abtData[8 * nLoop + 4] = (byte)((alData[nLoop] >> 24) & 0xff);
                abtData[8 * nLoop + 5] = (byte)((alData[nLoop] >> 16) & 0xff);
                abtData[8 * nLoop + 6] = (byte)((alData[nLoop] >> 8) & 0xff);
                abtData[8 * nLoop + 7] = (byte)((alData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I8, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT4タイプを追加する際に使用します。32ビット符号付整数の連続データが登録できます。
        /// </summary>
        /// <param name="anData">32ビット符号付整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI4n(int[] anData)
        {
            //データ数を取得//
            int nCount = anData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4 * nCount];

            // Element i fills bytes 4*i to 4*i+3; e.g. {1, 256} gives 00 00 00 01 00 00 01 00.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[4 * nLoop] = (byte)((anData[nLoop] >> 24) & 0xff);
                abtData[4 * nLoop + 1] = (byte)((anData[nLoop] >> 16) & 0xff);
                abtData[4 * nLoop + 2] = (byte)((anData[nLoop] >> 8) & 0xff);
                abtData[4 * nLoop + 3] = (byte)((anData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I4, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT2タイプを追加する際に使用します。16ビット符号付整数の連続データが登録できます。
        /// </summary>
        /// <param name="asData">16ビット符号付整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI2n(short[] asData)
        {
            //データ数を取得//
            int nCount = asData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[2 * nCount];

            // Two bytes per element, high byte first; e.g. {0x0102, -1} gives 01 02 FF FF.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[2 * nLoop] = (byte)((asData[nLoop] >> 8) & 0xff);
                abtData[2 * nLoop + 1] = (byte)((asData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I2, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのINT1タイプを追加する際に使用します。8ビット符号付整数の連続データが登録できます。
        /// </summary>
        /// <param name="asbtData">8ビット符号付整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemI1n(sbyte[] asbtData)
        {
            //データ数を取得//
            int nCount = asbtData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[nCount];

            // An empty array gives count 0, which AddFormat still writes as the format byte plus
            // one zero length byte, followed by no data.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                // Casting sbyte to byte keeps the bits, so -128 becomes 0x80.
                abtData[nLoop] = (byte)asbtData[nLoop];
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_I1, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのFLOAT8タイプを追加する際に使用します。64ビットの浮動小数点数1個が登録できます。
        /// </summary>
        /// <param name="dData">64ビットの浮動小数点数。</param> 
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemF8(double dData)
        {
            //doubleをbyte配列に変換
            byte[] abtConv = BitConverter.GetBytes(dData);

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8];

            //逆順にする
            abtData[0] = abtConv[7];
            // BitConverter.GetBytes returns the bytes in the machine's order. On a little-endian
            // machine the least significant byte comes first, so copying them backwards gives
            // most-significant-first order; e.g. 1.0 becomes 3F F0 00 00 00 00 00 00.
            abtData[1] = abtConv[6];
            abtData[2] = abtConv[5];
            abtData[3] = abtConv[4];
            abtData[4] = abtConv[3];
            abtData[5] = abtConv[2];
            abtData[6] = abtConv[1];
            abtData[7] = abtConv[0];

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_F8, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのFLOAT4タイプを追加する際に使用します。32ビットの浮動小数点数1個が登録できます。
        /// </summary>
        /// <param name="fData">32ビットの浮動小数点数。</param> 
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemF4(float fData)
        {
            //floatをbyte配列に変換
            byte[] abtConv = BitConverter.GetBytes(fData);

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4];

            //逆順にする
            abtData[0] = abtConv[3];
            // The same reversal on four bytes; on a little-endian machine 1.0f is stored as 3F 80
            // 00 00.
            abtData[1] = abtConv[2];
            abtData[2] = abtConv[1];
            abtData[3] = abtConv[0];

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_F4, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのFLOAT8タイプを追加する際に使用します。64ビットの浮動小数点数の連続データが登録できます。
        /// </summary>
        /// <param name="adData">64ビットの浮動小数点数リスト。</param> 
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemF8n(double[] adData)
        {
            //データ数を取得//
            int nCount = adData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8 * nCount];

            //データ設定//
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //doubleをbyte配列に変換
                byte[] abtConv = BitConverter.GetBytes(adData[nLoop]);

                //逆順にする
                abtData[8 * nLoop] = abtConv[7];
                // Each double is converted on its own and its eight bytes are reversed into the
                // slot starting at 8 * nLoop.
                abtData[8 * nLoop + 1] = abtConv[6];
                abtData[8 * nLoop + 2] = abtConv[5];
                abtData[8 * nLoop + 3] = abtConv[4];
                abtData[8 * nLoop + 4] = abtConv[3];
                abtData[8 * nLoop + 5] = abtConv[2];
                abtData[8 * nLoop + 6] = abtConv[1];
                abtData[8 * nLoop + 7] = abtConv[0];
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_F8, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのFLOAT4タイプを追加する際に使用します。32ビットの浮動小数点数の連続データが登録できます。
        /// </summary>
        /// <param name="afData">32ビットの浮動小数点数リスト。</param> 
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemF4n(float[] afData)
        {
            //データ数を取得//
            int nCount = afData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4 * nCount];

            //データ設定//
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //floatをbyte配列に変換
                byte[] abtConv = BitConverter.GetBytes(afData[nLoop]);

                //逆順にする
                abtData[4 * nLoop] = abtConv[3];
                // Each float is converted on its own and its four bytes are reversed into the slot
                // starting at 4 * nLoop.
                abtData[4 * nLoop + 1] = abtConv[2];
                abtData[4 * nLoop + 2] = abtConv[1];
                abtData[4 * nLoop + 3] = abtConv[0];
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_F4, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT8タイプを追加する際に使用します。64ビット符号なし整数1個が登録できます。
        /// </summary>
        /// <param name="ulData">64ビット符号なし整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU8(ulong ulData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8];

            //データ変換//
            abtData[0] = (byte)((ulData >> 56) & 0xff);
            // Unsigned shifts bring in zeros, so ulong.MaxValue gives eight FF bytes and 0x0102
            // gives six zero bytes followed by 01 02.
            abtData[1] = (byte)((ulData >> 48) & 0xff);
            abtData[2] = (byte)((ulData >> 40) & 0xff);
            abtData[3] = (byte)((ulData >> 32) & 0xff);
            abtData[4] = (byte)((ulData >> 24) & 0xff);
            abtData[5] = (byte)((ulData >> 16) & 0xff);
            abtData[6] = (byte)((ulData >> 8) & 0xff);
            abtData[7] = (byte)((ulData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U8, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT4タイプを追加する際に使用します。32ビット符号なし整数1個が登録できます。
        /// </summary>
        /// <param name="unData">32ビット符号なし整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU4(uint unData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4];

            //データ変換//
            abtData[0] = (byte)((unData >> 24) & 0xff);
            // Most significant byte first; e.g. 4000000000 (0xEE6B2800) is stored as EE 6B 28 00.
            abtData[1] = (byte)((unData >> 16) & 0xff);
            abtData[2] = (byte)((unData >> 8) & 0xff);
            abtData[3] = (byte)((unData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U4, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT2タイプを追加する際に使用します。16ビット符号なし整数1個が登録できます。
        /// </summary>
        /// <param name="usData">16ビット符号なし整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU2(ushort usData)
        {
            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[2];

            //データ変換//
            abtData[0] = (byte)((usData >> 8) & 0xff);
            // High byte first; e.g. 65535 becomes FF FF and 1 becomes 00 01.
            abtData[1] = (byte)((usData) & 0xff);

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U2, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT1タイプを追加する際に使用します。8ビット符号なし整数1個が登録できます。
        /// </summary>
        /// <param name="btData">8ビット符号なし整数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU1(byte btData)
        {
            //一時領域に保存//
            byte[] abtData = new byte[1];
            // One byte, stored unchanged, with an item count of 1.
            abtData[0] = btData;

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U1, 1, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT8タイプを追加する際に使用します。64ビット符号なし整数の連続データが登録できます。
        /// </summary>
        /// <param name="aulData">64ビット符号なし整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU8n(ulong[] aulData)
        {
            //データ数を取得//
            int nCount = aulData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[8 * nCount];

            // Eight bytes per element at 8 * nLoop, most significant first; the count passed on is
            // the number of values.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[8 * nLoop] = (byte)((aulData[nLoop] >> 56) & 0xff);
                abtData[8 * nLoop + 1] = (byte)((aulData[nLoop] >> 48) & 0xff);
                abtData[8 * nLoop + 2] = (byte)((aulData[nLoop] >> 40) & 0xff);
                abtData[8 * nLoop + 3] = (byte)((aulData[nLoop] >> 32) & 0xff);
                abtData[8 * nLoop + 4] = (byte)((aulData[nLoop] >> 24) & 0xff);
                abtData[8 * nLoop + 5] = (byte)((aulData[nLoop] >> 16) & 0xff);
                abtData[8 * nLoop + 6] = (byte)((aulData[nLoop] >> 8) & 0xff);
                abtData[8 * nLoop + 7] = (byte)((aulData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U8, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT4タイプを追加する際に使用します。32ビット符号なし整数の連続データが登録できます。
        /// </summary>
        /// <param name="aunData">32ビット符号なし整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU4n(uint[] aunData)
        {
            //データ数を取得//
            int nCount = aunData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[4 * nCount];

            // Four bytes per element at 4 * nLoop, most significant first; e.g. {1} gives 00 00 00
            // 01.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[4 * nLoop] = (byte)((aunData[nLoop] >> 24) & 0xff);
                abtData[4 * nLoop + 1] = (byte)((aunData[nLoop] >> 16) & 0xff);
                abtData[4 * nLoop + 2] = (byte)((aunData[nLoop] >> 8) & 0xff);
                abtData[4 * nLoop + 3] = (byte)((aunData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U4, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT2タイプを追加する際に使用します。16ビット符号なし整数の連続データが登録できます。
        /// </summary>
        /// <param name="ausData">16ビット符号なし整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU2n(ushort[] ausData)
        {
            //データ数を取得//
            int nCount = ausData.Length;

            //変換データ格納用の配列を作成//
            byte[] abtData = new byte[2 * nCount];

            // Two bytes per element at 2 * nLoop, high byte first; e.g. {0x0A0B} gives 0A 0B.
            for (int nLoop = 0; nLoop < nCount; nLoop++)
            {
                //データ変換//
                abtData[2 * nLoop] = (byte)((ausData[nLoop] >> 8) & 0xff);
                abtData[2 * nLoop + 1] = (byte)((ausData[nLoop]) & 0xff);
            }

            //登録//
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U2, nCount, ref abtData);
        }

        /// <summary>
        /// SECSItemのUINT1タイプを追加する際に使用します。8ビット符号なし整数の連続データが登録できます。
        /// </summary>
        /// <param name="abtData">8ビット符号なし整数リスト。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        public bool AddItemU1n(byte[] abtData)
        {
            // The caller's array is passed straight to AddItem, so its length is both the element
            // count and, at one byte each, the data size.
            return AddItem(CSecsCommon.ESecsItemType.ITEM_U1, abtData.Length, ref abtData);
        }

        /// <summary>
        /// 作成した送信メッセージの長さを取得します。
        /// </summary>
        /// <returns>作成した送信メッセージの長さを戻します。エラー時は0を戻します。</returns>
        public int GetLength()
        {
            //エラー時//
            if (m_cMemory.IsAllocError())
            {
                //キャンセル//
                return 0;
            }

            //取得//
            return m_cMemory.GetLength();
        }

        /// <summary>
        /// 作成した送信メッセージを取得します。
        /// </summary>
        /// <returns>EndItem()を呼んで無ければ未定義。</returns>
        public byte[] GetMsgData()
        {
            // Returns null until EndItem succeeds; after that it returns the same array on every
            // call, with the length in its first four bytes.
            return m_abtMsg;
        }

        /// <summary>
        /// SECSItemのフォーマットを追加処理を行う。
        /// </summary>
        /// <param name="eType">Itemのタイプ。</param>
        /// <param name="nCount">Item数。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        private bool AddFormat(CSecsCommon.ESecsItemType eType, int nCount)
        {
            // bResult stays false when the count cannot be encoded, so nothing is written for a
            // count of 16777216 or more.
            bool bResult = false;

            //格納する長さを取得//
            int nLen;
            // The number of length bytes follows the highest nonzero byte of nCount. Any bit in
            // the top byte, the sign bit of a negative count included, means the count cannot be
            // encoded.
            if ((nCount & 0xff000000) != 0)
            {
                // nLen 0 marks the count as too large; the block below is skipped and the method
                // returns false.
                nLen = 0;
            }
            else if ((nCount & 0xff0000) != 0)
            {
                // E.g. 70000 (0x011170) needs three length bytes.
                nLen = 3;
            }
            else if ((nCount & 0xff00) != 0)
            {
                // E.g. 300 (0x012C) needs two length bytes.
                nLen = 2;
            }
            else
            {
                // Counts 0 to 255 use one length byte, so an empty item still gets a single zero
                // length byte.
                nLen = 1;
            }

            if (nLen > 0)
            {
                //登録データを取得
                byte[] abtSetData = new byte[4];

                // The table's format code is ORed with nLen, so the low two bits of the first byte
                // tell the receiver how many length bytes follow. This holds only while those two
                // bits are clear in every table entry.
                abtSetData[0] = (byte)(CSecsCommon.s_abtItemFormat[(int)eType] | nLen);

                // The length goes high byte first into bytes 1 to nLen. E.g. 300 with table code f
                // gives f|2, 01, 2C, and Write copies nLen + 1 = 3 bytes.
                switch (nLen)
                {
                    case 3: abtSetData[1] = (byte)((nCount >> 16) & 0xff);
                            abtSetData[2] = (byte)((nCount >> 8) & 0xff);
                            abtSetData[3] = (byte)((nCount) & 0xff);
                            break;
                    case 2: abtSetData[1] = (byte)((nCount >> 8) & 0xff);
                            abtSetData[2] = (byte)((nCount) & 0xff);
                            break;
                    case 1: abtSetData[1] = (byte)((nCount) & 0xff);
                            break;
                }

                //登録//
                bResult = m_cMemory.Write(abtSetData, nLen + 1, false);
            }

            //戻り値を返却//
            return bResult;
        }

        /// <summary>
        /// SECS-IItemの追加処理を行う。
        /// </summary>
        /// <param name="eType">Itemのタイプ。</param>
        /// <param name="nCount">Item数( 0～16777215バイト)。</param>
        /// <param name="abtData">追加するデータ。</param>
        /// <returns>追加できた時はtrue。それ以外はfalseになります。</returns>
        private bool AddItem(CSecsCommon.ESecsItemType eType, int nCount, ref byte[] abtData)
        {
            //格納する長さを取得//
            int nLen = CSecsCommon.s_abtLengthBytes[(int)eType] * nCount;

            //登録//
            bool bResult = AddFormat(eType, nLen);

            // The data is written only if its format bytes were written. AddItemL passes an
            // element count straight to AddFormat, but here the count is first multiplied by the
            // per-element size from s_abtLengthBytes, so the length field holds bytes. That size
            // must match the bytes prepared in abtData, because Write copies nLen bytes from it.
            if (bResult == true)
            {
                //メモリーに積む//
                bResult = m_cMemory.Write(abtData, nLen, false);
            }

            //戻り値を返却//
            return bResult;
        }

        /// <summary>
        /// 作成したメッセージを完成させる
        /// </summary>
        /// <returns>成功時はtrue。それ以外はfalseになります。</returns>
        public bool EndItem()
        {
            //変数定義//
            bool bResult = false;

            //作成済み//
            if (m_abtMsg != null)
            {
                // A message that is already built counts as success without being rebuilt, so its
                // length field does not cover items added afterward.
                bResult = true;
            }
            else if (!m_cMemory.IsAllocError() && m_cMemory.Defrag())
            {
                //電文のバイナリデータを保存//
                m_abtMsg = m_cMemory.GetTopPtr();

                //最初の4バイトに長さを保存//
                int nLength = m_cMemory.GetLength() - 4;

                // The stored length leaves out its own four bytes and is written high byte first;
                // e.g. a message holding only the 14-byte header gives 10, written as 00 00 00 0A.
                m_abtMsg[0] = (byte)((nLength >> 24) & 0xff);
                m_abtMsg[1] = (byte)((nLength >> 16) & 0xff);
                m_abtMsg[2] = (byte)((nLength >> 8) & 0xff);
                m_abtMsg[3] = (byte)((nLength) & 0xff);

                //成功//
                bResult = true;
            }

            //結果を返却//
            return bResult;
        }
    }
}
