/*
 * The memory a linked program takes, in bytes, against what the processor has.
 */
namespace HalwayiCore.ToolchainConfiguration
{
    public class ToolMemoryConsumptionInfo
    {
        public long DataMemoryConsumed { get; set; }
        public long DataMemoryTotal { get; set; }
        /// <summary>
        /// The percentages are worked out on each read, so they follow any later change to the
        /// consumed and total values.
        /// </summary>
        public long DataMemoryPercentConsumed { get { return percent(DataMemoryConsumed, DataMemoryTotal); } }
        public long ProgramMemoryConsumed { get; set; }
        public long ProgramMemoryTotal { get; set; }
        public long ProgramMemoryPercentConsumed { get { return percent(ProgramMemoryConsumed, ProgramMemoryTotal); } }

        /// <summary>
        /// Integer percent, rounded down: 300 used of 1000 gives 30. A zero total gives 0 instead
        /// of dividing by zero.
        /// </summary>
        private static long percent(long used, long total)
        {
            return total == 0 ? 0 : used * 100 / total;
        }
    }
}
