using System;

namespace settlers_installer.shared.download
{
    public class DownloadbleProgressEventArgs : EventArgs
    {
        public DownloadbleProgressEventArgs(double progress, double speed)
        {
            Progress = progress;
            Speed = speed;
        }

        // Percent of the whole file, 0 to 100.
        public double Progress { get; }

        // Bytes a second.
        public double Speed { get; }
    }
}
