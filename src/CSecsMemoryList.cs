/*
 * Accumulates bytes in a singly linked chain of blocks, so appends do not copy data already
 * written. Write and WriteFromFile fill the tail block, and when it runs out they link one new
 * block large enough for the whole remainder. Defrag then merges the chain into one block, so
 * GetTopPtr can expose all the data as a single array. A failed allocation or a short read empties
 * the chain and sets a sticky error flag. After that, writes are refused, GetLength reports 0 and
 * GetTopPtr returns null.
 */
using System;
using System.IO;

namespace PriteTix
{
    internal class CSecsMemoryList
    {
        private const int N_ALLOC_BLOCK = 65536;

        private CItem m_cHead;
        private CItem m_cTail;
        /// <summary>
        /// Holds the total bytes written across all blocks, which is the sum of each block's used
        /// length, not of the blocks' capacities.
        /// </summary>
        private int m_nLength;
        private bool m_bAllocError;

        internal CSecsMemoryList(Int32 nAllocSize = N_ALLOC_BLOCK)
        {
            InitAlloc(nAllocSize);
        }

        /// <summary>
        /// Appends nSize bytes from the start of abData; when bSwap is true they are stored in
        /// reverse order. Bytes that do not fit in the tail block go into one new block of
        /// max(remainder, 65536) bytes. Example with bSwap, data A,B,C,D and one free byte in the
        /// tail: D goes into the tail, then the new block receives C,B,A, so the reversed run
        /// continues unbroken across blocks.
        /// </summary>
        internal Boolean Write(byte[] abData, Int32 nSize, Boolean bSwap)
        {
           if ((nSize > 0) && !IsAllocError())
            {
                Int32 nWriteSize;
                Int32 nDataIndex;

                if ((m_cHead == null) && !InitAlloc(N_ALLOC_BLOCK))
                {
                    return false;
                }

                nWriteSize = m_cTail.Write(abData, 0, nSize, bSwap);
                m_nLength += nWriteSize;

                if (nWriteSize != nSize)
                {
                    nSize -= nWriteSize;
                    nDataIndex = 0;

                    // In reverse mode the tail already took the last bytes of abData, so the
                    // remainder is the first nSize bytes and reading still starts at index 0. In
                    // forward mode it resumes right after what was written.
                    if (bSwap == false)
                    {
                        nDataIndex += nWriteSize;
                    }

                    int nItemSize = (nSize < N_ALLOC_BLOCK) ? N_ALLOC_BLOCK : nSize;
                    CItem cNewItem = CItem.New(nItemSize);

                    if (cNewItem != null)
                    {
                        m_cTail.SetNext(cNewItem);
                        m_cTail = cNewItem;

                        m_cTail.Write(abData, nDataIndex, nSize, bSwap);
                        m_nLength += nSize;
                    }
                    else
                    {
                        Clear();
                        m_bAllocError = true;
                    }
                }
            }

            return (!IsAllocError());
        }

        /// <summary>
        /// Reads nSize bytes from the reader into the chain. A short read or a reader exception
        /// (reported as -1 by CItem.WriteFromFile) counts as failure just like an allocation
        /// failure: the chain is emptied and the error flag is set.
        /// </summary>
        internal Boolean WriteFromFile(BinaryReader binReader, Int32 nSize)
        {
            if ((nSize > 0) && !IsAllocError())
            {
                Boolean bAllocFlag = false;

                // Sizes a first block at nSize plus 65536, so the whole read and later appends can
                // fit without linking another block.
                if ((m_cHead == null) && !InitAlloc(nSize + N_ALLOC_BLOCK))
                {
                    return false;
                }

                Int32 nWriteSize = m_cTail.WriteFromFile(binReader, nSize);

                if (nWriteSize >= 0)
                {
                    m_nLength += nWriteSize;

                    if (nWriteSize != nSize)
                    {
                        nSize -= nWriteSize;
                        // When the remainder is large, the new block gets an extra 65536 bytes of
                        // room beyond it, so further appends land in the same block.
                        int nItemSize = (nSize < N_ALLOC_BLOCK) ? N_ALLOC_BLOCK : (nSize + N_ALLOC_BLOCK);
                        CItem cNewItem = CItem.New(nItemSize);

                        if (cNewItem != null)
                        {
                            m_cTail.SetNext(cNewItem);
                            m_cTail = cNewItem;

                            if (m_cTail.WriteFromFile(binReader, nSize) == nSize)
                            {
                                m_nLength += nSize;
                                bAllocFlag = true;
                            }
                        }
                    }
                    else
                    {
                        bAllocFlag = true;
                    }
                }

                if (bAllocFlag == false)
                {
                    Clear();
                    m_bAllocError = true;
                }
            }

            return (!IsAllocError());
        }

        /// <summary>
        /// Copies the used bytes of every block, in chain order, into one new block of exactly
        /// m_nLength bytes and replaces the chain with it. That block has no spare room, so the
        /// next Write links a fresh block.
        /// </summary>
        internal Boolean Defrag()
        {
            Boolean bResult = false;

            if ((m_cHead != null) && !IsAllocError())
            {
                do
                {
                    Int32 nAllocLength = m_nLength;
                    CItem cNewItem = CItem.New(nAllocLength);
                    if (cNewItem == null)
                    {
                        break;
                    }

                    for (CItem cItem = m_cHead; cItem != null; cItem = cItem.Next())
                    {
                        cNewItem.Write(cItem.GetDataPtr(), 0, cItem.GetLength(), false);
                    }

                    Clear();
                    m_cHead = cNewItem;
                    m_cTail = cNewItem;
                    m_nLength = nAllocLength;

                    bResult = true;

                } while (false);

                if (!bResult)
                {
                    Clear();
                    m_bAllocError = true;
                }
            }

            return bResult;
        }

        internal Boolean IsAllocError()
        {
            return m_bAllocError;
        }

        internal Int32 GetLength()
        {
            return IsAllocError() ? 0 : m_nLength;
        }

        /// <summary>
        /// Returns the head block's whole array, which can be longer than the data. Callers must
        /// bound their reads by GetLength, and the array holds everything only after Defrag.
        /// </summary>
        internal byte[] GetTopPtr()
        {
            return IsAllocError() ? null : m_cHead.GetDataPtr();
        }

        private Boolean InitAlloc(Int32 nAllocSize)
        {
            m_cHead = CItem.New(nAllocSize);

            if (m_cHead != null)
            {
                m_cTail = m_cHead;
                m_bAllocError = false;
            }
            else
            {
                m_cTail = null;
                m_bAllocError = true;
            }

            return !IsAllocError();
        }

        /// <summary>
        /// Drops every block and resets the length and the error flag; the failure paths set the
        /// flag again right after calling this.
        /// </summary>
        private void Clear()
        {
            CItem cParent = m_cHead;
            while (cParent != null)
            {
                CItem pNext = cParent;
                cParent = cParent.Next();
                CItem.Delete(pNext);
            }

            m_cHead = null;
            m_cTail = null;
            m_nLength = 0;
            m_bAllocError = false;
        }

        private class CItem
        {
            private Int32 m_nLength;
            private Int32 m_nRemainSize;
            private CItem m_cNextItem;
            private byte[] m_abtData;

            internal Int32 GetRemainSize()
            {
                return m_nRemainSize;
            }

            internal Int32 GetLength()
            {
                return m_nLength;
            }

            internal byte[] GetDataPtr()
            {
                return m_abtData;
            }

            internal CItem Next()
            {
                return m_cNextItem;
            }

            internal void SetNext(CItem cItem)
            {
                m_cNextItem = cItem;
            }

            /// <summary>
            /// Copies as many bytes as fit in the free room and returns how many were taken. In
            /// reverse mode byte i comes from the end of the source range, so a partial write
            /// stores the last bytes of the range, reversed.
            /// </summary>
            internal Int32 Write(byte[] abData, Int32 nStartIndex, Int32 nSize, Boolean bSwap)
            {
                int nWriteSize = (nSize < m_nRemainSize) ? nSize : m_nRemainSize;

                if (bSwap == true)
                {
                    for (int nIndex = 0; nIndex < nWriteSize; nIndex++)
                    {
                        m_abtData[m_nLength + nIndex] = abData[nStartIndex + nSize - 1 - nIndex];
                    }
                }
                else
                {
                    for (int nIndex = 0; nIndex < nWriteSize; nIndex++)
                    {
                        m_abtData[m_nLength + nIndex] = abData[nStartIndex + nIndex];
                    }
                }

                m_nLength += nWriteSize;
                m_nRemainSize -= nWriteSize;
                return nWriteSize;
            }

            internal Int32 WriteFromFile(BinaryReader binReader, Int32 nSize)
            {
                int nWriteSize = (nSize < m_nRemainSize) ? nSize : m_nRemainSize;

                try
                {
                    byte[] abData = binReader.ReadBytes(nWriteSize);
                    if (abData.Length == nWriteSize)
                    {
                        abData.CopyTo(m_abtData, m_nLength);
                    }
                    else
                    {
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    CDebugLog.EntryExceptionLog(ex, "");
                    return -1;
                }

                m_nLength += nWriteSize;
                m_nRemainSize -= nWriteSize;
                return nWriteSize;
            }

            internal static CItem New(int nSize)
            {
                CItem pItem = new CItem();
                byte[] pData = new byte[nSize];
                if ((pItem != null) && (pData != null))
                {
                    pItem.m_nLength = 0;
                    pItem.m_nRemainSize = nSize;
                    pItem.m_cNextItem = null;
                    pItem.m_abtData = pData;
                }

                return pItem;
            }

            internal static void Delete(CItem cItem)
            {
                cItem.m_abtData = null;
            }
        }
    }
}
