using System;

namespace PixyInstaller.Core
{
    public class InstallProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Percent { get; set; }
        public bool IsError { get; set; }
    }
}
