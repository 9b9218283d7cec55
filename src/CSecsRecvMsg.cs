/*
 * Walks the body of a received SECS-II message one item at a time, using a forward cursor over the
 * message bytes held by the base class, and converts the current item into .NET values. First
 * resets the cursor and Next decodes the following item header, so every IsItem and GetItem call
 * reads whichever item the cursor sits on. SkipList counts a list's children by calling Next once
 * per child. List headers do not deduct their length from the remaining byte count, so the
 * children's own headers and data are what bring it to zero. CheckFormat combines First, SkipList
 * and that counter to require the whole body to be exactly one well-formed item tree, then rewinds
 * to the start.
 */
using System;
using System.Linq;
using System.Text;

namespace PriteTix
{
    /// <summary>
    /// SEC受信データ情報クラス
    /// </summary>
    public class CSecsRecvMsg : CSecsHead
    {
        //SEC受信データ
        private int m_nCurIndex;                    //カレントインデックス
        /// <summary>
        /// Type of the current item, looked up from its format byte. It is ITEM_NONE before the
        /// first Next and after a rejected format code.
        /// </summary>
        private CSecsCommon.ESecsItemType m_eCurType; //カレントタイプ
        /// <summary>
        /// Element count of the current item: the number of children for a list, otherwise data
        /// bytes divided by element size. It stays 0 until Next accepts an item.
        /// </summary>
        private int m_nCurCount;                    //カレントカウント
        /// <summary>
        /// Body length in bytes: total message length minus the header length.
        /// </summary>
        private int m_nDataLength;                  //受信データ長
        /// <summary>
        /// Body bytes not yet accounted for by format bytes, length bytes and non-list data.
        /// CheckFormat requires it to end at exactly 0.
        /// </summary>
        private int m_nRemainLength;                //受信データ残長

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="abtMessage"></param>
        public CSecsRecvMsg(ref Byte[] abtMessage) : base(abtMessage)
        {
            // The result of positioning on the first item is not checked here, so a malformed body
            // still constructs. Callers validate with CheckFormat.
            First();
        }


        /// <summary>
        /// First()関数
        /// </summary>
        /// <returns></returns>
        public bool First()
        {
            // The first item's format byte is read from offset 14. After a successful Next,
            // m_nCurIndex points at the current item's data, just past its format and length
            // bytes.
            m_nCurIndex = 14;
            m_eCurType = CSecsCommon.ESecsItemType.ITEM_NONE;
            m_nCurCount = 0;
            m_nDataLength = (int)this.Length - SECS_HEADER_LENGTH;
            m_nRemainLength = m_nDataLength;

            // Returns whether a first item could be decoded. It is false for an empty body or a
            // bad first header.
            return Next();
        }

        /// <summary>
        /// Next()関数
        /// </summary>
        /// <returns></returns>
        public bool Next()
        {
            byte bFLen;
            int nLenBytes;
            int nLen;
            // Once the remaining count reaches 0, Next returns false. Otherwise the cursor first
            // skips the current item's data (count times the table's element size); on the first
            // call the count is 0, so nothing is skipped.
            if (m_nRemainLength > 0)
            {
                //現在情報から次の情報アドレスを求める
                m_nCurIndex += GetItemCount() * GetItemBytes();

                //最大アドレスチェック
                if (m_nCurIndex >= m_abtMsgData.Length)
                {
                    // The skip can land past the buffer when a declared length exceeds the bytes
                    // actually received.
                    return false;
                }

                //現在情報から、次の情報を読出す
                bFLen = m_abtMsgData[m_nCurIndex++];
                // The low two bits of the format byte give how many length bytes follow, and the
                // upper six bits index the type table. For example, 0x41 gives one length byte and
                // table index 16.
                nLenBytes = bFLen & 0x3;
                m_eCurType = CSecsCommon.s_aeItemType[bFLen >> 2];
                m_nCurCount = 0;
                // One byte is deducted for the format byte itself.
                m_nRemainLength--;

                //情報データ内容を完全を解釈してチェック
                if((m_eCurType == CSecsCommon.ESecsItemType.ITEM_NONE) || (nLenBytes == 0) || (nLenBytes > m_nRemainLength))
                {
                    // Rejected: unknown types, a zero length-byte count, and length bytes that
                    // would run past the remaining body.
                    return false;
                }

                //残長を減算
                m_nRemainLength -= nLenBytes;

                //レングス値を取得
                nLen = 0;
                // Length bytes are read most significant first, so bytes 0x01 0x2C give 300.
                while (nLenBytes-- > 0)
                {
                    if ((m_nCurIndex) >= m_abtMsgData.Length)
                    {
                        // Also stops if the buffer ends inside the length bytes.
                        return false;
                    }
                    nLen = (nLen << 8) | m_abtMsgData[m_nCurIndex++];
                }

                //残長チェック
                if (nLen > m_nRemainLength)
                {
                    // The same check applies to a list, although there nLen is a child count
                    // rather than a number of bytes.
                    return false;
                }

                if (m_eCurType == CSecsCommon.ESecsItemType.ITEM_L)
                {
                    // A list's length is its child count. Its bytes are not deducted here because
                    // each child's header and data are deducted when Next reaches that child.
                    m_nCurCount = nLen;
                    return true;
                }
                else
                {
                    //Itemのレングスのチェック
                    if ((nLen % GetItemBytes()) == 0)
                    {
                        // The data length must be a whole number of elements. If the table gives 2
                        // bytes per element, a length of 6 gives count 3, while 5 falls through to
                        // false.
                        m_nCurCount = nLen / GetItemBytes();
                        m_nRemainLength -= nLen;
                        return true;
                    }
                }
            }
            // Also reached when the length is not a multiple of the element size.
            return false;
        }

        /// <summary>
        /// SkipList()関数
        /// </summary>
        /// <returns></returns>
        public bool SkipList()
        {
            // Walks a list subtree depth first: each child is read with Next and, if it is itself
            // a list, skipped recursively. A non-list current item returns true at once. The first
            // failure stops the walk and is returned, leaving the cursor where it failed.
            bool bRes = true;          //戻り値
            int nCount;                 //List数
            int i;

            //現在の項目がListかチェック
            if (this.IsItemL())
            {
                //リストの要素数を取得
                nCount = GetItemCount();
                // The count is taken before the loop because Next overwrites m_nCurCount with each
                // child's own count.
                for (i = 0; (i < nCount) && (bRes != false); i++)
                {
                    //次items読込み
                    bRes = Next();
                    if (bRes == true)
                    {
                        //再帰関数を使用して、他のListがあるかをスキップ計算
                        bRes = SkipList();
                    }
                }
            }
            return bRes;
        }

        /// <summary>
        /// 全てのSEC項目を解析して受信データを確認する
        /// </summary>
        /// <returns>true=解析データ正常</returns>
        public bool CheckFormat()
        {
            bool bRes = First();                    //First()関数

            // A single non-list top-level item passes only if it fills the whole body, since the
            // remaining count must reach 0 below.
            if (bRes != false)
            {
                if (IsItemL() == true)              //現在の項目がListである場合、残りを読込る
                {
                    bRes = SkipList();
                }
                //受信実行データ長と一致するどうかを確認
                bRes = bRes && (m_nRemainLength == 0);
                // Rewinds to the first item whatever the result, so reading can start again from
                // the top.
                First();
            }
            return bRes;
        }

        
        /// <summary>
        /// For non-list items this is an element count, not a byte count.
        /// </summary>
        public int GetItemCount()
        {
            return m_nCurCount;
        }
        
        public CSecsCommon.ESecsItemType GetItemType()
        {
            return m_eCurType;
        }
        
        /// <summary>
        /// Bytes per element for the current type, taken from the shared table. Next uses it both
        /// to skip data and to split a length into elements.
        /// </summary>
        public int GetItemBytes()
        {
            return CSecsCommon.s_abtLengthBytes[(int)m_eCurType];
        }

        #region ITEM カレントのチェック(GetItemCount()を参照して、数量制限もチェック)
        /// <summary>
        /// IsItemL
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemL (int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Each single-type check compares the current type and then applies IsCount, so
            // IsItemL(2) is true only for a list of exactly two children.
            return IsItem(CSecsCommon.ESecsItemType.ITEM_L, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemBIN
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemBIN(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_BIN, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemBOO
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemBOO(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_BOO, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemA
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemA(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_A, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemJ
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemJ(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_J, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemW
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemW(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_W, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemI
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemI(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Matches any signed integer width, with the same count rule.
            return ((GetItemType() == CSecsCommon.ESecsItemType.ITEM_I8) || (GetItemType() == CSecsCommon.ESecsItemType.ITEM_I1) ||
                (GetItemType() == CSecsCommon.ESecsItemType.ITEM_I2) || (GetItemType() == CSecsCommon.ESecsItemType.ITEM_I4)) && IsCount(nMin, nMax);

        }
        
        /// <summary>
        /// IsItemI1
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemI1(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_I1, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemI2
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemI2(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_I2, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemI4
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemI4(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_I4, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemI8
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemI8(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_I8, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemU
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemU(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Matches any unsigned integer width.
            return ((GetItemType() == CSecsCommon.ESecsItemType.ITEM_U8) || (GetItemType() == CSecsCommon.ESecsItemType.ITEM_U1) ||
                (GetItemType() == CSecsCommon.ESecsItemType.ITEM_U2) || (GetItemType() == CSecsCommon.ESecsItemType.ITEM_U4)) && IsCount(nMin, nMax);
        }
        
        /// <summary>
        /// IsItemU1
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemU1(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_U1, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemU2
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemU2(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_U2, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemU4
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemU4(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_U4, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemU8
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemU8(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_U8, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemF
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemF(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Matches either float width.
            return ((GetItemType() == CSecsCommon.ESecsItemType.ITEM_F8) || (GetItemType() == CSecsCommon.ESecsItemType.ITEM_F4)) && IsCount(nMin, nMax);
        }
        
        /// <summary>
        /// IsItemF4
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemF4(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_F4, nMin, nMax);
        }
        
        /// <summary>
        /// IsItemF8
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsItemF8(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            return IsItem(CSecsCommon.ESecsItemType.ITEM_F8, nMin, nMax);
        }

        /// <summary>
        /// IsItem
        /// </summary>
        /// <param name="eType">コードタイプ</param>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        private bool IsItem(CSecsCommon.ESecsItemType eType, int nMin, int nMax)
        {
            return (GetItemType() == eType) && IsCount(nMin, nMax);
        }
        
        /// <summary>
        /// IsCount (数量の最小・最大のみ確認)
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>true=一致</returns>
        public bool IsCount (int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Without a minimum the count is not checked at all, even if a maximum is given.
            if (nMin == CSecsCommon.COUNT_MIN_MAX_IGNORE)
            {
                return true;
            }

            // A minimum alone means exactly that count: IsCount(3) passes only at 3, and
            // IsCount(1, 5) passes at 1 through 5 inclusive.
            if (nMax == CSecsCommon.COUNT_MIN_MAX_IGNORE)
            {
                nMax = nMin;
            }

            return (nMin <= GetItemCount()) && (GetItemCount() <= nMax);
        }

        #endregion


        #region 項目のデータ取得 (nMin <= 現在受信データの要素数 <= nMax の場合、取得されます)
        /// <summary>
        /// GetItemBIN()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>Byte[](値が存在しない場合はnull)</returns>
        public Byte[] GetItemBIN(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Returns null when the item is not binary or its count is out of range. A zero-count
            // binary item gives an empty array.
            Byte[] abtData = null;
            int nLength;
            if ( IsItemBIN(nMin, nMax) )
            {
                nLength = GetItemCount();
                abtData = new Byte[nLength];
                try
                {
                    System.Array.Copy(m_abtMsgData, m_nCurIndex, abtData, 0, nLength);
                }
                catch (System.ArgumentException aex)
                {
                    // When the declared count runs past the end of the buffer, the failure is
                    // logged and the copy is retried with only the bytes left up to the buffer's
                    // end. The result can then be shorter than GetItemCount.
                    string strLogText = string.Format("GetItemBIN LEN={0}, Index={1}, Count={2}", m_abtMsgData.Length, m_nCurIndex, nLength);
                    CDebugLog.EntryExceptionLog(aex, strLogText);
                    nLength = m_abtMsgData.Length - m_nCurIndex;
                    abtData = new Byte[nLength];
                    System.Array.Copy(m_abtMsgData, m_nCurIndex, abtData, 0, nLength);
                }
                catch(Exception)
                {
                    // Other exceptions propagate to the caller unchanged.
                    throw;
                }
            }
            return abtData;
        }
        
        /// <summary>
        /// SaveItemBIN()
        /// </summary>
        /// <param name="strFilePath">保存するファイルパス</param>
        /// <returns>バイト数を返します(保存失敗はマイナス値)ファイルにBINAリ値部分のみを保存</returns>
        public int SaveItemBIN(string strFilePath)
        {
            // Writes only the current binary item's data bytes and overwrites any existing file.
            // Returns the byte count, or -1 when the item is not binary, is empty, or the write
            // fails; write failures are logged.
            int nLength = -1;
            if (IsItemBIN() && GetItemCount() > 0)
            {
                nLength = GetItemCount();

                try
                {
                    using (System.IO.FileStream fsFile = new System.IO.FileStream(strFilePath, System.IO.FileMode.Create))
                    {
                        using (System.IO.BinaryWriter binWriter = new System.IO.BinaryWriter(fsFile))
                        {
                            binWriter.Write(m_abtMsgData, m_nCurIndex, nLength);
                        }
                    }
                }
                catch (Exception aex)
                {
                    CDebugLog.EntryExceptionLog(aex);
                    nLength = -1;
                }
            }
            return nLength;
        }
        
        /// <summary>
        /// GetItemBOO()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>Byte[](値が存在しない場合はnull)</returns>
        public Byte[] GetItemBOO(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            // Returns the raw bytes of a boolean item, one per element, without converting them to
            // bool.
            Byte[] abtData = null;
            if ( IsItemBOO(nMin, nMax) )
            {
                int nLength = GetItemCount();
                abtData = new Byte[nLength];
                System.Array.Copy(m_abtMsgData, m_nCurIndex, abtData, 0, nLength);
            }
            return abtData;
        }
        
        /// <summary>
        /// GetItemA()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>string(値が存在しない場合はnull)</returns>
        public string GetItemA(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            StringBuilder SB = null;
            if ( IsItemA(nMin, nMax) )
            {
                SB = new StringBuilder();
                int nLength = GetItemCount();
                for (int i = 0; i < nLength; i++)
                {
                    // Each byte becomes one char with the same code value, so bytes above 0x7F map
                    // to Latin-1 characters rather than being decoded.
                    SB.Append((char)m_abtMsgData[m_nCurIndex + i]);
                }
            }
            // Null when the item is not ASCII or the count check fails. An empty item gives an
            // empty string.
            return SB?.ToString(); // nullチェック
        }
        
        /// <summary>
        /// GetItemI()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>int[](値が存在しない場合はnull)</returns>
        public int[] GetItemI(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            int[] anData = null;
            // Unlike the single-type getters, this checks the count range before the type. An
            // in-range item of the wrong type therefore allocates the array and then returns null.
            if ( IsCount(nMin, nMax) )
            {
                int nLength = GetItemCount();
                anData = new int[nLength];

                if (IsItemI8())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // Only the bytes starting at offset +4 of each eight-byte element are
                        // passed to SwapInt, and the result is cast to int.
                        anData[i] = (int)CSecsCommon.SwapInt(ref m_abtMsgData, m_nCurIndex + (8 * i) + 4);
                    }
                }
                else if (IsItemI4())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = (int)CSecsCommon.SwapInt(ref m_abtMsgData, m_nCurIndex + (4 * i));
                    }
                }
                else if (IsItemI2())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // Casting through Int16 sign-extends, so bytes FF FF give -1 rather than
                        // 65535.
                        anData[i] = (Int16)CSecsCommon.SwapShort(ref m_abtMsgData, m_nCurIndex + (2 * i));
                    }
                }
                else if (IsItemI1())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // Casting the byte to sbyte sign-extends: 0xFF gives -1 and 0x7F gives
                        // 127.
                        anData[i] = (sbyte)m_abtMsgData[m_nCurIndex + i];
                    }
                }
                else
                {
                    // No signed integer type matched, so the allocated array is dropped.
                    anData = null;
                }
            }
            return anData;
        }

        /// <summary>
        /// GetItemU()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>int[](値が存在しない場合はnull)</returns>
        public uint[] GetItemU(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            uint[] anData = null;
            if ( IsCount(nMin, nMax) )
            {
                int nLength = GetItemCount();
                anData = new uint[nLength];

                if (IsItemU8())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // As with I8, only the bytes from offset +4 of each U8 element are read,
                        // so values beyond 32 bits are not represented. GetItemUL reads all eight
                        // bytes.
                        anData[i] = CSecsCommon.SwapInt(ref m_abtMsgData, m_nCurIndex + (8 * i) + 4);
                    }
                }
                else if (IsItemU4())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = CSecsCommon.SwapInt(ref m_abtMsgData, m_nCurIndex + (4 * i));
                    }
                }
                else if (IsItemU2())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = CSecsCommon.SwapShort(ref m_abtMsgData, m_nCurIndex + (2 * i));
                    }
                }
                else if (IsItemU1())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // Bytes convert directly to values from 0 through 255.
                        anData[i] = m_abtMsgData[m_nCurIndex + i];
                    }
                }
                else
                {
                    anData = null;
                }
            }
            return anData;
        }
        
        /// <summary>
        /// GetItemUL()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>long[](値が存在しない場合はnull)</returns>
        public ulong[] GetItemUL(int nMin, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            ulong[] anData = null;
            // nMin has no default here, so callers must give a count or pass COUNT_MIN_MAX_IGNORE
            // to skip the check.
            if ( IsCount(nMin, nMax) )
            {
                int nLength = GetItemCount();
                anData = new ulong[nLength];

                if (IsItemU8())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // U8 elements are read whole through SwapLong. Narrower widths are widened
                        // to ulong.
                        anData[i] = CSecsCommon.SwapLong(ref m_abtMsgData, m_nCurIndex + (8 * i));
                    }
                }
                else if (IsItemU4())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = CSecsCommon.SwapInt(ref m_abtMsgData, m_nCurIndex + (4 * i));
                    }
                }
                else if (IsItemU2())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = CSecsCommon.SwapShort(ref m_abtMsgData, m_nCurIndex + (2 * i));
                    }
                }
                else if (IsItemU1())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        anData[i] = m_abtMsgData[m_nCurIndex + i];
                    }
                }
                else
                {
                    anData = null;
                }
            }
            return anData;
        }

        /// <summary>
        /// GetItemF()
        /// </summary>
        /// <param name="nMin">最小の数</param>
        /// <param name="nMax">最大の数</param>
        /// <returns>double[](値が存在しない場合はnull)</returns>
        public double[] GetItemF(int nMin = CSecsCommon.COUNT_MIN_MAX_IGNORE, int nMax = CSecsCommon.COUNT_MIN_MAX_IGNORE)
        {
            double[] adData = null;
            // Returns null for a non-float type even when the count passes.
            if ( IsCount(nMin, nMax) )
            {
                int nLength = GetItemCount();
                adData = new double[nLength];

                if (IsItemF8())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        adData[i] = CSecsCommon.SwapDouble(ref m_abtMsgData, m_nCurIndex + (8 * i));
                    }
                }
                else if (IsItemF4())
                {
                    for (int i = 0; i < nLength; i++)
                    {
                        // F4 values are widened to double.
                        adData[i] = CSecsCommon.SwapFloat(ref m_abtMsgData, m_nCurIndex + (4 * i));
                    }
                }
                else
                {
                    adData = null;
                }
            }
            return adData;
        }
        #endregion

        #region ヘッダ部分の情報取得

        /// <summary>
        /// ヘッダーのテキスト形式で取得
        /// </summary>
        /// <returns></returns>
        public string GetHeaderText()
        {
            // Non-data messages show only the system bytes as eight hex digits; for example, 0x1A
            // gives 0000001A. Data messages add the stream/function, the device ID and the wait
            // bit as ON or OFF.
            string strHeader;
            if(SType != CSecsCommon.ESType.EST_DATA )
            {
                strHeader = string.Format("[SystemByte={0:X8}]", SysBytes);
            }
            else
            {
                strHeader = string.Format("[{0} DeviceID={1} Wbit={2} SystemByte={3:X8}]",
                    GetStreamFunction(), this.DeviceID, (WaitBit) ? "ON" : "OFF", this.SysBytes);
            }

            return strHeader;
        }

        /// <summary>
        /// GetMessageText()
        /// </summary>
        /// <returns></returns>
        public string GetMessageText()
        {
            // A new analyzer is built from this message on every call.
            return new SecsAnalyzer(this).GetMessageText();
        }
        #endregion


    }
}
