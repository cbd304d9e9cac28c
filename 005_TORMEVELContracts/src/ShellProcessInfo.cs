/*
 * Shell process snapshot: a creation time plus four untyped object values for CPU, heap and memory
 * figures.
 */
namespace TORMEVEL.Contracts
{
    public class ShellProcessInfo
    {
        public long CreationTime { get; set; }
        public object CPUUsage { get; set; }
        public object HeapStatistics { get; set; }
        public object BlinkMemoryInfo { get; set; }
        public object ProcessMemoryInfo { get; set; }
    }
}
