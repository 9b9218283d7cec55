/*
 * Collects timestamped text lines from any thread into a shared queue and writes them from one
 * background task to hourly text files. The files go under a DebugLog folder at the root of the
 * first logical drive that has one. Callers only enqueue under the queue's lock and signal an
 * auto-reset event. The task wakes, drains the whole queue, and appends each line to the current
 * hour's file, removing an expired day folder when it switches files. StopTextLogger lets the task
 * drain what is queued, then detaches the queue and event and closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;

namespace PriteTix
{
    /// <summary>
    /// テキスト式ロガー
    /// </summary>
    static class CTextLogger
    {
        private const string LOG_BASE_FOLDER = "DebugLog";              // ベースのフォルダ
        private const string LOG_FILENAME = "WELVEVO";                    // ベースのファイル名
        /// <summary>
        /// Day folders whose yyyyMMdd name sorts before today minus this many days are deleted.
        /// </summary>
        private const int LOG_KEEP_DAYS = 30;                           // LOG保存日数

        private static Task m_cThread;                            // ファイル書き込み用のスレッド
        private static AutoResetEvent m_cEvent;                 // ファイル書き込み起動用AutoResetEvent
        /// <summary>
        /// Cleared only by StopTextLogger. The task loop checks it after each wake.
        /// </summary>
        private static bool m_bContinue;                        // スレッド継続中ならtrue、停止中ならfalse
        private static Queue m_cLogQueue;                          // Logテキスト受信キュー
        /// <summary>
        /// Null when no drive has the folder. Lines are then still dequeued but discarded.
        /// </summary>
        private static string m_strBaseFolder;                  // ベースフォルダ
        /// <summary>
        /// Full path of the file m_fsFile was opened on. It is compared with the current hour's
        /// path to detect a change.
        /// </summary>
        private static string m_strCurrentFileName;             //現在のファイル名
        private static StreamWriter m_fsFile;                   // 作成したファイルぽいんた

        /// <summary>
        /// コンストラクタ
        /// </summary>
        static CTextLogger()
        {
            // Any failure leaves the queue, event and task null, which makes both WriteTextLog
            // overloads do nothing.
            try
            {
                //初期化
                m_cThread = new Task(WriteThread);
                m_cEvent = new AutoResetEvent(false);

                m_cLogQueue = new Queue();
                m_strBaseFolder = null;

                //ベースフォルダの存在チェック
                string[] astrDrives = System.IO.Directory.GetLogicalDrives();
                // Drive roots such as C:\ are joined directly to the folder name, giving
                // C:\DebugLog. The first match in drive order wins.
                for (int i = 0; i < astrDrives.Length; i++)
                {
                    string strBase = string.Format("{0}{1}",astrDrives[i], LOG_BASE_FOLDER);
                    if (System.IO.Directory.Exists(strBase))
                    {
                        m_strBaseFolder = strBase;
                        break;
                    }
                }

                m_strCurrentFileName = "";
                m_fsFile = null;

                //スレッド開始
                m_bContinue = true;
                m_cThread.Start();
            }
            catch
            {
                //失敗時は解体
                m_cThread = null;
                m_cEvent = null;
                m_cLogQueue = null;
                m_bContinue = false;
            }
            return;
        }



        /// <summary>
        /// テキストログを記録
        /// </summary>
        /// <param name="astrLog">INS記録テキスト</param>
        public static void WriteTextLog(string [] astrLog)
        {
            string strNow;
            Queue cLogQueue = m_cLogQueue;          // StopTextLogger が null にしても使えるよう保持
            AutoResetEvent cEvent = m_cEvent;

            if(m_cThread != null && cLogQueue != null && cEvent != null)
            {
                strNow = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                // All lines of one call are enqueued under one lock, so they stay together even
                // when other threads are writing.
                lock (cLogQueue.SyncRoot)
                {
                    for (int i = 0, n = astrLog.Length; i < n; i++)
                    {
                        cLogQueue.Enqueue(string.Format("{0}  {1}", strNow, astrLog[i]));
                        // Only the first line carries the time. Later lines get the same number of
                        // spaces (19) so their text lines up.
                        strNow = new string(' ', strNow.Length);
                    }
                }
                // One signal is enough for all the lines, because the task drains everything
                // queued each time it wakes.
                cEvent.Set();
            }
            return;
        }

        /// <summary>
        /// テキストログを記録
        /// </summary>
        /// <param name="strLog">INS記録テキスト</param>
        public static void WriteTextLog(string strLog)
        {
            string strNow;
            Queue cLogQueue = m_cLogQueue;          // StopTextLogger が null にしても使えるよう保持
            AutoResetEvent cEvent = m_cEvent;

            if (m_cThread != null && cLogQueue != null && cEvent != null)
            {
                strNow = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                lock (cLogQueue.SyncRoot)
                {
                    cLogQueue.Enqueue(string.Format("{0}  {1}", strNow, strLog));
                }
                cEvent.Set();
            }
            return;
        }

        public static void StopTextLogger()
        {
            if (m_cThread != null)
            {
                // Setting the event after clearing the flag wakes the task, which drains the
                // remaining lines and then leaves its loop. Wait blocks until that has happened.
                if (m_bContinue)
                {
                    m_bContinue = false;
                    m_cEvent.Set();
                    try
                    {
                        m_cThread.Wait();
                        m_cThread.Dispose();
                    }
                    finally
                    {
                        m_cThread = null;
                    }
                }
            }
            // From here on, WriteTextLog sees a null queue and returns without logging.
            m_cEvent = null;
            m_cLogQueue = null;

            //ファイルを閉じる
            if (m_fsFile != null)
            {
                m_fsFile.Close();
                m_fsFile.Dispose();
                m_fsFile = null;
            }

            return;
        }

        /// <summary>
        /// ログを記録するスレッド
        /// </summary>
        /// <returns></returns>
        private static void WriteThread()
        {
            bool bDeQueue;          //キュー受信文字取得の継続性
            string strLogText;      //ログ受信テキスト文字列

            while (m_bContinue)
            {
                try
                {
                    //データの受信待ち
                    m_cEvent.WaitOne(System.Threading.Timeout.Infinite);
                }
                catch
                {
                    //オブジェクト破棄のため中止
                    break;
                }

                ///ログテキストがある場合の記録
                bDeQueue = true;
                // The inner loop empties the queue. Dequeue on an empty Queue throws, which clears
                // bDeQueue and goes back to waiting.
                while (bDeQueue && m_cLogQueue != null)
                {
                    strLogText = null;
                    // Only the dequeue is under the lock. File writes happen outside it, so
                    // writers are not blocked by disk I/O.
                    lock (m_cLogQueue.SyncRoot)
                    {
                        try
                        {
                            strLogText = (string)m_cLogQueue.Dequeue();
                        }
                        catch
                        {
                            bDeQueue = false;
                        }
                    }
                    if (bDeQueue && strLogText != null)
                    {
                        SaveToLogFile(strLogText);
                    }
                }
            }
        }

        /// <summary>
        /// ログファイルへ保存
        /// </summary>
        /// <param name="strLogText">記録テキスト文字列（ログ保存用のヘッダは不要）</param>
        private static void SaveToLogFile(string strLogText)
        {
            //ベースフォルダが存在しない場合、中止
            if (m_strBaseFolder == null)
            {
                return;
            }

            //現在時刻からファイルの存在チェック
            string strDay = string.Format("{0}\\{1}", m_strBaseFolder, DateTime.Now.ToString("yyyyMMdd"));
            // A write during hour 09 goes to <base>\<yyyyMMdd>\<LOG_FILENAME>09.txt, so the file
            // changes every hour and the folder every day.
            string strFile = string.Format("{0}\\{1}{2}.txt", strDay, LOG_FILENAME, DateTime.Now.ToString("HH"));

            //ファイルの存在チェック
            if (strFile != m_strCurrentFileName)
            {
                //前ファイルのクローズ
                if (m_fsFile != null)
                {
                    try
                    {
                        m_fsFile.Close();
                        m_fsFile = null;
                    }
                    catch
                    {
                    }
                }

                //指定した日数過ぎたログ・フォルダーを捨てる
                DeleteLogFolder();

                //保存用のフォルダの存在チェック
                if (!Directory.Exists(strDay))
                {
                    try
                    {
                        // Folder creation failures are ignored. The open below then fails and the
                        // line is dropped.
                        Directory.CreateDirectory(strDay);
                    }
                    catch
                    {
                    }
                }

            }

            //ファイルの作成
            if (m_fsFile == null)
            {
                try
                {
                    // Opened in append mode, so a restart within the same hour adds to the
                    // existing file.
                    m_fsFile = new StreamWriter(strFile, true);
                    m_strCurrentFileName = strFile;
                }
                catch
                {
                    m_fsFile = null;
                }
            }

            //ファイウに記録
            if (m_fsFile != null)
            {
                try
                {
                    m_fsFile.WriteLine(strLogText);
                    // Flushing after each line keeps the file current if the process stops without
                    // StopTextLogger.
                    m_fsFile.Flush();
                }
                catch
                {
                    // Clearing the name sends the next call through the file-change path, which
                    // closes this writer and opens the file again.
                    m_strCurrentFileName = "";
                }
            }
        }

        /// <summary>
        /// 指定した日数～の古いフォルダーを削除する
        /// </summary>
        private static void DeleteLogFolder()
        {
            try
            {
                //指定した日数前の日付チェック
                DateTime dtPrevDay = DateTime.Now.Subtract(new TimeSpan(LOG_KEEP_DAYS, 0, 0, 0, 0));
                // The cutoff path is built the same way as the day folders, so comparing whole
                // paths compares their yyyyMMdd parts.
                string strPrevDay = string.Format("{0}\\{1}", m_strBaseFolder, dtPrevDay.ToString("yyyyMMdd"));

                foreach (string strFolderPath in Directory.GetDirectories(m_strBaseFolder))
                {
                    //指定した過去日付以前のを削除する
                    if (string.Compare(strFolderPath, strPrevDay, true) < 0)
                    {
                        // Deletes at most one folder per call, recursively. Since this runs once
                        // per file change, a backlog of old folders is removed one at a time.
                        System.IO.Directory.Delete(strFolderPath, true);
                        break;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
