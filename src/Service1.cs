/*
 * Runs the download-move work as a Windows service: OnStart loads the list of command file
 * settings from CommandFileInfo.xml beside the program and starts a CommandMonitor on its own
 * thread. Pause, continue and stop events are passed on to that monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;

namespace DownloadMoveService
{
    /// <summary>
    /// ダウンロード移動サービス
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// コマンド監視
        /// </summary>
        private CommandMonitor commandMonitor;

        /// <summary>
        /// サービスを作成する。
        /// </summary>
        public Service1()
        {
            ServiceName = "DownloadMoveService";
            // Without this flag the service control manager sends no pause or continue, so OnPause
            // and OnContinue would not be called.
            CanPauseAndContinue = true;
        }

        /// <summary>
        /// サービスを実行する。
        /// </summary>
        public static void Main()
        {
            ServiceBase.Run(new Service1());
        }

        /// <summary>
        /// 設定ファイルを読み、コマンド監視を別スレッドで開始する。
        /// </summary>
        /// <param name="args">開始パラメータ</param>
        protected override void OnStart(string[] args)
        {
            List<CommandFileInfo> commandInfoList;
            // BaseDirectory is used because a service's working directory is usually not the
            // program's folder; a missing or malformed file throws here and the start fails.
            using (StreamReader _sr = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommandFileInfo.xml")))
            {
                commandInfoList = (List<CommandFileInfo>)new XmlSerializer(typeof(List<CommandFileInfo>)).Deserialize(_sr);
            }

            commandMonitor = new CommandMonitor { commandInfoList = commandInfoList, eventLog1 = EventLog };
            commandMonitor.Init();
            // Monitor runs on a separate thread so that OnStart can return.
            new Thread(commandMonitor.Monitor).Start();
        }

        /// <summary>
        /// 動作を一時停止する。
        /// </summary>
        protected override void OnPause()
        {
            commandMonitor.SuspendMonitor();
        }

        /// <summary>
        /// 動作を再開する。
        /// </summary>
        protected override void OnContinue()
        {
            commandMonitor.ResumeMonitor();
        }

        /// <summary>
        /// 監視を終了する。
        /// </summary>
        protected override void OnStop()
        {
            commandMonitor.StopMonitor();
            commandMonitor.EndMonitor();
        }
    }
}
