using System.IO.Ports;

namespace SyraLor
{
    // Resultado de una lectura de báscula.
    sealed class ScaleReading
    {
        public bool Ok;
        public double Kg;
        public bool Stable;
        /// <summary>
        /// Baud rate at which the reading was obtained.
        /// </summary>
        public int Baud;
        public bool NoStatus;
        public string Err = "", Proto = "", Raw = "";
    }

    // Definición de un protocolo de báscula: petición, parámetros del puerto serie, trama y parser.
    sealed class ScaleProtoDef
    {
        public string Id;
        public byte[] Ask, Ask2;
        /// <summary>
        /// Baud rates this protocol may be tried at.
        /// </summary>
        public int[] Bauds;
        public int Bits = 8;
        public Parity Par;
        public StopBits Stop = StopBits.One;
        /// <summary>
        /// Bytes that mark the start and end of a reply frame.
        /// </summary>
        public byte Start, End;
        /// <summary>
        /// Timeout for a reply, 350 ms unless it is set otherwise.
        /// </summary>
        public int MinLen, TimeoutMs = 350;
        /// <summary>
        /// Builds a reading from a received buffer and its length.
        /// </summary>
        public System.Func<byte[], int, ScaleReading> Parse;
    }
}
