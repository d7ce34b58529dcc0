/*
 * Polls a command file and a cancel file for each configured entry every half second, starting or
 * cancelling secure downloads through a DownloadUtil instance. Callers set commandInfoList and
 * call Init first, because Init creates the DownloadUtil that every other method uses. Monitor is
 * then run on its own thread until StopMonitor sets _end. EndMonitor cancels all downloads and
 * stops the download thread. The _end and _initialized fields are shared between the caller and
 * the monitoring thread.
 */
using DownloadMoveServiceHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DownloadMoveService
{
    /// <summary>
    /// コマンド監視
    /// </summary>
    public class CommandMonitor
    {
        /// <summary>
        /// ダウンロード用の機能セット
        /// </summary>
        private DownloadUtil downloadUtil;

        /// <summary>
        /// ユーザディレクトリ情報リスト
        /// </summary>
        public IList<CommandFileInfo> commandInfoList { get; set; }

        /// <summary>
        /// イベントログ
        /// </summary>
        public EventLog eventLog1 { get; set; }

        /// <summary>
        /// 準備処理を行う。
        /// </summary>
        /// <returns>準備ができた場合はtrueを、できなかった場合はfalseを返す。</returns>
        public bool Init()
        {
            downloadUtil = new DownloadUtil();
            // If the helper fails to initialize, _initialized stays false, so Monitor only sleeps
            // in its loop and never reads any files.
            if (!downloadUtil.Init())
            {
                return false;
            }

            _initialized = true;
            return true;
        }

        /// <summary>
        /// 動作を再開する。
        /// </summary>
        /// <returns>成功にかかわらず true を返す。</returns>
        public bool ResumeMonitor()
        {
            // ダウンロードを再開
            downloadUtil.Resume();
            return true;
        }

        /// <summary>
        /// 動作を一時停止する。
        /// </summary>
        /// <returns>成功にかかわらず true を返す。</returns>
        public bool SuspendMonitor()
        {
            // ダウンロードを中断
            downloadUtil.Suspend();
            return true;
        }

        /// <summary>
        /// 監視を終了する。
        /// </summary>
        /// <returns>成功にかかわらず true を返す。</returns>
        public bool EndMonitor()
        {
            // 全てのダウンロードをキャンセルしておく
            downloadUtil.CancelSecureDownloadAll();

            // ダウンロード実行スレッドを終了させる
            downloadUtil.DtrStop();

            // Downloads are cancelled before the execution thread is stopped. This does not set
            // _end, so Monitor keeps polling until StopMonitor is also called.
            return true;
        }

        /// <summary>
        /// 監視を終了する。
        /// </summary>
        /// <returns>成功にかかわらず true を返す。</returns>
        public bool StopMonitor()
        {
            // Only raises the flag; Monitor notices it at its next loop check, up to about 500 ms
            // later. Running downloads are not cancelled here.
            _end = true;
            return true;
        }

        /// <summary>
        /// 操作
        /// </summary>
        /// <remarks>
        /// 別スレッドで動いているとして、監視ディレクトリ、終了フラグを見つつ実行する
        /// </remarks>
        public void Monitor()
        {
            if (_initialized)
            {
                foreach (CommandFileInfo commandInfo in commandInfoList)
                {
                    // Leftover data files are cleaned once per entry before polling begins, and
                    // only if Init succeeded before Monitor started.
                    downloadUtil.CleanUpDataFile(commandInfo.secureContestsDir);
                }
            }

            while (!_end)
            {
                if (_initialized)
                {
                    foreach (CommandFileInfo commandInfo in commandInfoList)
                    {

                        // 操作依頼取消ファイルの確認
                        // ファイルの確認
                        if (File.Exists(commandInfo.cancelFile))
                        {
                            string Id = "";
                            try
                            {
                                using (StreamReader _sr = new StreamReader(commandInfo.cancelFile))
                                {
                                    Id = _sr.ReadLine();
                                }

                                // Only the first line is the ID. An empty first line or an empty
                                // file (ReadLine returns null) leaves the cancel file in place, so
                                // it is re-read on every pass. The file is deleted before
                                // cancelling, so a failing cancel is logged but not retried.
                                if (!string.IsNullOrEmpty(Id))
                                {
                                    File.Delete(commandInfo.cancelFile);
                                    downloadUtil.CancelSecureDownload(Id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors are logged only when eventLog1 is set; either way the
                                // loop carries on with the next file.
                                eventLog1?.WriteEntry(ex.Message, EventLogEntryType.Error);
                            }
                        }

                        // 操作依頼ファイルの確認
                        // ファイルの確認
                        if (File.Exists(commandInfo.commandFile))
                        {
                            //ファイルを削除し、ファイルの内容で実行する。

                            List<string> CmdList = new List<string>();

                            try
                            {
                                using (StreamReader _sr = new StreamReader(commandInfo.commandFile))
                                {
                                    string lineData;
                                    while ((lineData = _sr.ReadLine()) != null)
                                    {
                                        CmdList.Add(lineData);
                                    }
                                }

                                // At least two lines are required, and extra lines are ignored. A
                                // file with one line stays in place and is re-read every half
                                // second. For example, lines "a.zip" and "X1" start downloading
                                // a.zip under ID X1.
                                if (CmdList.Count >= 2)
                                {
                                    //操作依頼ファイルは参照後削除する。
                                    //（二度目の処理を防ぐため）
                                    File.Delete( commandInfo.commandFile);

                                    string srcPath = CmdList[0]; //ダウンロードファイル
                                    string id = CmdList[1]; //コマンド：ID（Unc）

                                    downloadUtil.StartSecureDownload(srcPath, id);
                                }
                            }
                            catch (Exception ex)
                            {
                                eventLog1?.WriteEntry(ex.Message, EventLogEntryType.Error);
                            }
                        }


                    }
                }

                // Polling interval; it also bounds how long StopMonitor takes to take effect.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 終了フラグ
        /// </summary>
        public bool _end;

        /// <summary>
        /// 初期化済みの時はTrue
        /// </summary>
        public bool _initialized;

    }
}
