using System;

namespace SyraLor
{
    /// <summary>
    /// The byte link to a scale that ScaleReader talks through; SerialScalePort is the serial-port
    /// one (ScaleReader.Opener picks it).
    /// </summary>
    internal interface IScalePort : IDisposable
    {
        /// <summary>Sends a request frame; a dead port throws IOException, a stuck one TimeoutException.</summary>
        void Write(byte[] b);
        /// <summary>The next byte, or -1 when none came within timeoutMs.</summary>
        int ReadByte(int timeoutMs);
        /// <summary>Drops whatever is waiting in the input buffer.</summary>
        void Discard();
    }
}
