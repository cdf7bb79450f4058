/*
 * Opens four writable performance counters in one custom category on the local machine and exposes
 * them as properties for the CAL interop code to update. All counters are created in the
 * constructor. If any of them cannot be opened, construction fails with a CALInteropException that
 * wraps the cause, so a caller either gets an instance or an exception.
 */
using System;
using System.Diagnostics;

namespace QuadaRo.MarketData.Interop.CAL
{
	internal class CALPerfCounters
	{
        /// <summary>
        /// The counter names below must match counters registered under this category on the
        /// machine.
        /// </summary>
        private const string CONST_CAL_COUNTER_CATEGORY = "QuadaRo : MarketData.dll";

        private const string COUNTER_BLOCKS_PER_SECOND = "Blocks Received Per Second";
        private const string COUNTER_AVG_BYTES_RECEIVED = "Average Bytes Received Per Second";
        private const string COUNTER_OPEN_CAL_REQUESTS = "Open CAL Request Count";
        private const string COUNTER_TIME_TO_FIRST_BYTES = "Milliseconds to first bytes for an individual ORCAL transaction";

        public CALPerfCounters()
		{
            try
            {
             
                // Passing false for readOnly opens the counter for writing. This needs the
                // category to exist and the process to have write permission, and any failure
                // lands in the catch below.
                var bpsCounter = new PerformanceCounter(CONST_CAL_COUNTER_CATEGORY,
                        COUNTER_BLOCKS_PER_SECOND, false);
                // "." denotes the local computer.
                bpsCounter.MachineName = ".";
                this.TotalBlocksReceivedCounter = bpsCounter;

                var avgBytesCounter = new PerformanceCounter(CONST_CAL_COUNTER_CATEGORY,
                        COUNTER_AVG_BYTES_RECEIVED, false);
                avgBytesCounter.MachineName = ".";
                this.AverageBytesReceived = avgBytesCounter;
                
                var calTransactionsOpenCount = new PerformanceCounter(CONST_CAL_COUNTER_CATEGORY,
                        COUNTER_OPEN_CAL_REQUESTS, false);
                calTransactionsOpenCount.MachineName = ".";
                this.CurrentCALTransactionsOpen = calTransactionsOpenCount;                    

                var msToFirstBytes = new PerformanceCounter(CONST_CAL_COUNTER_CATEGORY,
                        COUNTER_TIME_TO_FIRST_BYTES, false);
                msToFirstBytes.MachineName = ".";
                this.MillisecondsToFirstBytes = msToFirstBytes;

            }
            catch (Exception ex)
            {
                // The caught exception is passed on as the inner exception, so the specific cause
                // stays available to the caller.
                throw new CALInteropException("Failure while initializing Performance Counters.  Please run the performance-counter Install script and/or ensure this process has permissions to write to Performance Counters.  Alternatively just Disable performance counters.", ex);
            }



		}
        public PerformanceCounter TotalBlocksReceivedCounter { get; private set; }
        public PerformanceCounter AverageBytesReceived{ get; private set; }
        public PerformanceCounter BaseAverageBytesReceived { get; private set; }
        public PerformanceCounter CurrentCALTransactionsOpen{ get; private set; }
        public PerformanceCounter MillisecondsToFirstBytes { get; private set; }
	}
}
