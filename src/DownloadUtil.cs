/*
 * Copies files on one background worker thread, in request order, so that each request ends as a
 * file named by its ID. Callers on other threads queue, cancel, pause, resume and stop through
 * methods that lock the request list and pulse it, and the worker waits on that same lock. Each
 * copy goes to ID.download first and is moved to ID only if no cancel or stop has come, so the ID
 * file appears only after a whole copy. DtrStop needs Init to have run, because it joins the
 * thread that Init creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DownloadMoveServiceHelper
{
    /// <summary>
    /// ダウンロード用の機能セット
    /// </summary>
    public class DownloadUtil
    {
        /// <summary>
        /// 待機中のダウンロード（ダウンロードファイル、ID）
        /// </summary>
        private readonly List<string[]> _queue = new List<string[]>();

        /// <summary>
        /// ダウンロード実行スレッド
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// 実行中または最後のダウンロードのID（取消された時はnull）
        /// </summary>
        private string _currentId;

        /// <summary>
        /// 一時停止中はTrue
        /// </summary>
        private bool _suspended;

        /// <summary>
        /// 終了フラグ
        /// </summary>
        private bool _stop;

        /// <summary>
        /// ダウンロード実行スレッドを開始する。
        /// </summary>
        /// <returns>スレッドが動いている場合はtrueを返す。</returns>
        public bool Init()
        {
            _thread = new Thread(DownloadThread);
            _thread.Start();
            return _thread.IsAlive;
        }

        /// <summary>
        /// ダウンロードを依頼する。
        /// </summary>
        public void StartSecureDownload(string srcPath, string id)
        {
            lock (_queue)
            {
                _queue.Add(new[] { srcPath, id });
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// 指定IDのダウンロードを取り消す。
        /// </summary>
        public void CancelSecureDownload(string id)
        {
            lock (_queue)
            {
                // Removes every queued entry with this ID, duplicates included.
                _queue.RemoveAll(item => item[1] == id);
                if (_currentId == id)
                {
                    // Clearing the running ID makes the worker's next WaitToContinue return false,
                    // so the copy stops, its data file is deleted and no ID file is made.
                    _currentId = null;
                }
                // Wakes a copy that a pause holds in WaitToContinue, so it sees the cancel.
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// 全てのダウンロードを取り消す。
        /// </summary>
        public void CancelSecureDownloadAll()
        {
            lock (_queue)
            {
                _queue.Clear();
                _currentId = null;
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// ダウンロードを一時停止する。
        /// </summary>
        public void Suspend()
        {
            lock (_queue)
            {
                // No pulse is needed here, because pausing only keeps waiters waiting; a running
                // copy sees the flag before its next buffer read.
                _suspended = true;
            }
        }

        /// <summary>
        /// ダウンロードを再開する。
        /// </summary>
        public void Resume()
        {
            lock (_queue)
            {
                _suspended = false;
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// ダウンロード実行スレッドを終了させ、終了を待つ。
        /// </summary>
        public void DtrStop()
        {
            lock (_queue)
            {
                _stop = true;
                Monitor.PulseAll(_queue);
            }
            // Returns once the worker sees _stop, which it checks before each buffer, so a copy in
            // progress ends without its ID file.
            _thread.Join();
        }

        /// <summary>
        /// 前回の実行で残ったデータファイルを削除する。
        /// </summary>
        public void CleanUpDataFile(string dir)
        {
            if (Directory.Exists(dir))
            {
                // Only .download files directly in dir are removed, and a missing dir is skipped.
                foreach (string dataFile in Directory.GetFiles(dir, "*.download"))
                {
                    File.Delete(dataFile);
                }
            }
        }

        /// <summary>
        /// ダウンロード実行スレッドの処理
        /// </summary>
        private void DownloadThread()
        {
            while (true)
            {
                string[] item;
                lock (_queue)
                {
                    // A stop wins over queued work: the loop exits even if entries remain. Wait
                    // releases the lock meanwhile, so callers can still add or cancel.
                    while (!_stop && (_suspended || _queue.Count == 0))
                    {
                        Monitor.Wait(_queue);
                    }
                    if (_stop)
                    {
                        return;
                    }
                    item = _queue[0];
                    _queue.RemoveAt(0);
                    _currentId = item[1];
                }

                // Runs outside the lock, so other calls are not blocked during the copy.
                Download(item[0], item[1]);
            }
        }

        /// <summary>
        /// ID.download へコピーし、完了後に ID へ移動する。取消の時はデータファイルを削除する。
        /// </summary>
        private void Download(string srcPath, string id)
        {
            string dataFile = id + ".download";
            try
            {
                // The source is opened first, so a missing source throws before any data file
                // exists and the catch leaves nothing behind.
                using (FileStream src = new FileStream(srcPath, FileMode.Open, FileAccess.Read))
                using (FileStream dst = new FileStream(dataFile, FileMode.Create))
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    // Before every read, WaitToContinue runs, so a pause holds the copy between
                    // buffers. Example: a 300000-byte source is read as four 65536-byte buffers
                    // and one of 37856, then a read of 0 ends the loop.
                    while (WaitToContinue(id) && (read = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, read);
                    }
                }

                // Checked again after the streams close, so a cancel or stop during the last
                // buffer still prevents the move.
                if (WaitToContinue(id))
                {
                    // File.Move throws if the destination exists, so an older ID file is deleted
                    // first.
                    File.Delete(id);
                    File.Move(dataFile, id);
                }
                // After a move this finds nothing, and after a cancel or stop it removes the
                // partial copy.
                File.Delete(dataFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 一時停止中は再開まで待つ。
        /// </summary>
        /// <returns>続ける場合はtrueを、取消または終了の場合はfalseを返す。</returns>
        private bool WaitToContinue(string id)
        {
            lock (_queue)
            {
                // Only a pause holds the copy; a stop, or a cancel of this ID, ends the wait at
                // once.
                while (_suspended && !_stop && _currentId == id)
                {
                    Monitor.Wait(_queue);
                }
                return !_stop && _currentId == id;
            }
        }
    }
}
