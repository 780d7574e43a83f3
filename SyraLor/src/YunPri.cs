namespace SyraLor
{
    /// <summary>
    /// How the photo queues ask the cloud (YunImg fetch modes): a customer's ticket (Cart) waits
    /// up to 5 s per photo, the background batches (Batch) up to 10 s.
    /// </summary>
    internal static class YunPri
    {
        public const int Cart = YunImg.ModeQueue;
        public const int Batch = YunImg.ModeBatch;
    }
}
