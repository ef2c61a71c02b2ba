/*
 * Event data for a finished download; it carries no fields.
 */
using System;

namespace settlers_installer.shared.download
{
    public class DownloadbleCompletedEventArgs : EventArgs
    {
    }
}
