namespace DiskSpeedTest.Benchmark
{
    public enum TestMode
    {
        SequentialReadWrite,
        SequentialWriteOnly,
        SequentialReadOnly,
        RandomRead,
        RandomWrite,
        Full
    }

    /// <summary>
    /// Idle comes first so a progress value that was never set reads as "等待开始".
    /// </summary>
    public enum BenchPhase
    {
        Idle,
        Prepare,
        SequentialWrite,
        SequentialRead,
        RandomRead,
        RandomWrite,
        Cleanup,
        Completed
    }
}
