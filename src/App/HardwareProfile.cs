/*
 * Works out how many inference threads to use from the logical processor count and a WMI sum of
 * physical cores, and returns the result in ProcessorInfo together with both counts and a source
 * label. ThreadPlanner.Create checks the physical count against the logical one and picks one of
 * two heuristics. Both heuristics clamp their result to 1..8.
 */
using System;
using System.Management;
using Strings;

namespace App {
    // Immutable, startup-only host classification.
    internal sealed class ProcessorInfo {
        /// <summary>
        /// Backing fields whose private setters are called only by the constructor.
        /// </summary>
        private int _physicalCores;
        private int _logicalProcessors;
        private int _inferenceThreads;
        private string _detectionSource;

        public ProcessorInfo(int physicalCores, int logicalProcessors, int inferenceThreads, string detectionSource) {
            PhysicalCores = physicalCores;
            LogicalProcessors = logicalProcessors;
            InferenceThreads = inferenceThreads;
            DetectionSource = detectionSource;
        }

        public int PhysicalCores { get { return _physicalCores; } private set { _physicalCores = value; } }
        public int LogicalProcessors { get { return _logicalProcessors; } private set { _logicalProcessors = value; } }
        public int InferenceThreads { get { return _inferenceThreads; } private set { _inferenceThreads = value; } }
        public string DetectionSource { get { return _detectionSource; } private set { _detectionSource = value; } }
    }

    // Startup-only heuristic. Detection failures fall back to the logical-processor heuristic.
    internal static class ThreadPlanner {
        private const int ProcessorOvercommit = 8;

        /// <summary>
        /// A physical count of 0, or one larger than the logical count, is treated as invalid. In
        /// that case the stored physical count becomes 0, and the logical-only heuristic and the
        /// other source label are used.
        /// </summary>
        public static ProcessorInfo Create() {
            int logicalProcessors = Math.Max(1, Environment.ProcessorCount);
            int physicalCores = CountPhysicalCores();
            bool validPhysicalCount = physicalCores > 0 && physicalCores <= logicalProcessors;
            int inferenceThreads = validPhysicalCount ? ComputeThreads(physicalCores, logicalProcessors) : ComputeThreadsFromCores(logicalProcessors);
            return new ProcessorInfo(validPhysicalCount ? physicalCores : 0, logicalProcessors, inferenceThreads,
                validPhysicalCount ? StringTable.GetString141() : StringTable.GetString140());
        }

        /// <summary>
        /// Up to 4 physical cores are all used; above that, 75% rounded up. When physical equals
        /// logical and there are more than 2, one processor is left free. Example: 8 physical and
        /// 16 logical give 6; 4 physical and 4 logical give 3.
        /// </summary>
        public static int ComputeThreads(int physicalCores, int logicalProcessors) {
            if (logicalProcessors < 1) logicalProcessors = 1;
            if (physicalCores < 1 || physicalCores > logicalProcessors) return ComputeThreadsFromCores(logicalProcessors);
            int cappedCores = physicalCores <= 4 ? physicalCores : (int)Math.Ceiling(physicalCores * 0.75);
            int upperBound = logicalProcessors == physicalCores && logicalProcessors > 2 ? logicalProcessors - 1 : logicalProcessors;
            return Clamp(cappedCores, upperBound);
        }

        /// <summary>
        /// Example: 16 logical gives ceil(10.4) = 11 with headroom 15, which is then capped to 8. 4
        /// logical gives 3, and 1 or 2 use all of them.
        /// </summary>
        public static int ComputeThreadsFromCores(int logicalProcessors) {
            logicalProcessors = Math.Max(1, logicalProcessors);
            int conservative = logicalProcessors <= 2 ? logicalProcessors : (int)Math.Ceiling(logicalProcessors * 0.65);
            int systemHeadroom = logicalProcessors > 2 ? logicalProcessors - 1 : logicalProcessors;
            return Clamp(conservative, systemHeadroom);
        }

        /// <summary>
        /// The result always lies between 1 and min(8, upperBound), with inputs that are not
        /// positive raised to 1.
        /// </summary>
        private static int Clamp(int value, int upperBound) {
            return Math.Max(1, Math.Min(ProcessorOvercommit, Math.Min(Math.Max(1, upperBound), Math.Max(1, value))));
        }

        // Sums the core counts reported by WMI; returns 0 when the query fails.
        private static int CountPhysicalCores() {
            int coreCount;
            try {
                coreCount = 0;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.GetString142())) {
                    using (ManagementObjectCollection processors = searcher.Get()) {
                        foreach (ManagementObject processor in processors) {
                            object value = processor[StringTable.GetString143()];
                            if (value != null) coreCount += Convert.ToInt32(value);
                            processor.Dispose();
                        }
                    }
                }
            } catch {
                coreCount = 0;
            }
            return coreCount;
        }
    }
}
