/*
 * Carries download progress to event handlers in one of three forms: byte counts with a computed
 * percentage, a status text alone, or a given percentage plus status text.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public class DownloadEventArgs : EventArgs
    {
        private int percentDone;
        private string downloadState;
        private long totalFileSize;
        private long currentFileSize;

        public long TotalFileSize
        {
            get { return totalFileSize; }
            set { totalFileSize = value; }
        }

        public long CurrentFileSize
        {
            get { return currentFileSize; }
            set { currentFileSize = value; }
        }

        public DownloadEventArgs(long totalFileSize, long currentFileSize)
        {
            this.totalFileSize = totalFileSize;
            this.currentFileSize = currentFileSize;
            // The cast truncates toward zero: 250 of 1000 bytes gives 25, and 999 of 1000 gives
            // 99.
            percentDone = (int)(((double)currentFileSize / (double)totalFileSize) * 100);
        }

        public DownloadEventArgs(string state)
        {
            // This overload leaves PercentDone and both sizes at 0.
            downloadState = state;
        }

        public DownloadEventArgs(int percentDone, string state)
        {
            this.percentDone = percentDone;
            downloadState = state;
        }

        public int PercentDone
        {
            get
            {
                return percentDone;
            }
        }

        public string DownloadState
        {
            get
            {
                return downloadState;
            }
        }
    }
}
