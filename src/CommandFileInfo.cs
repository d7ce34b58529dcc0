namespace DownloadMoveService
{
    /// <summary>
    /// Describes one user's watched request files and download directory; Monitor reads one of
    /// these per user on every poll.
    /// </summary>
    public class CommandFileInfo
    {
        /// <summary>
        /// 操作対象ユーザ名
        /// </summary>
        /// <remarks>
        /// ミラーリングサーバの場合、操作対象ユーザはrootで固定とする。
        /// </remarks>
        public string userName { get; set; }

        /// <summary>
        /// 操作依頼ファイル名
        /// </summary>
        public string commandFile { get; set; }

        /// <summary>
        /// 操作依頼取消ファイル名
        /// </summary>
        public string cancelFile { get; set; }

        /// <summary>
        /// ダウンロードディレクトリ
        /// </summary>
        public string secureContestsDir { get; set; }

    }
}
