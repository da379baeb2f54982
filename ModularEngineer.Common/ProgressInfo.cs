/*
 * Carries a progress percentage and the downloaded byte count, plus an optional total.
 */
namespace ModularEngineer.Common
{
    /// <summary>
    /// 进度信息
    /// </summary>
    public class ProgressInfo
    {
        public int Percentage { get; set; }
        public long DownloadedBytes { get; set; }
        public long? TotalBytes { get; set; }
    }
}
