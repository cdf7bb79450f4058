using System;
using System.Configuration;
using log4net;
using StatsdClient;



namespace QuadaRo.MarketData.Common.Metrics
{
    public static class TsMetrics
    {
        /// <summary>
        /// Runs once per process, on first use. A failure in the try is logged and never retried,
        /// so metrics stay unconfigured until restart.
        /// </summary>
        static TsMetrics()
        {
            StatsdServerName = ConfigurationManager.AppSettings["StatsDHost"];
            // A missing StatsDPort becomes 0, which skips setup below. A non-numeric value makes
            // int.Parse throw outside the try, surfacing as TypeInitializationException on every
            // later use of TsMetrics.
            StatsdServerPort = int.Parse(ConfigurationManager.AppSettings["StatsDPort"] ?? "0");

            // Setup needs both a host and a positive port; otherwise
            // StatsdClient.Metrics.Configure is never called.
            if (!string.IsNullOrEmpty(StatsdServerName) && StatsdServerPort > 0)
            {
                try
                {
                    // {0} is replaced by the machine name, e.g. on host WEB01 the default gives
                    // DEV.WEB01.WebAPI.
                    var prefixFormat = ConfigurationManager.AppSettings["StatsDPrefix"] ?? "DEV.{0}.WebAPI";
                    var config = new MetricsConfig
                    {
                        StatsdServerName = StatsdServerName,
                        StatsdServerPort = StatsdServerPort,
                        Prefix = string.Format(prefixFormat, Environment.MachineName)
                    };

                    StatsdClient.Metrics.Configure(config);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Exception Initializing Metrics: {0} ({1})", ex, ex.Message));
                    _logger.Warn("Metrics collection is disabled for this process. In order to fix the problem, please ensure the StatsD host & Port are correct, the server is accessible, and then restart this process.");
                }
            }
        }

        static readonly string StatsdServerName;
        static readonly int StatsdServerPort;
        /// <summary>
        /// Declared after the constructor, but static field initializers run before the static
        /// constructor body, so _logger is set by the time the catch uses it.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(typeof(TsMetrics));

        /// <summary>
        /// Emit a simple counter
        /// </summary>
        public static void Counter<TStat>(Func<TStat, string> getStat, int value = 1, double sampleRate = 1.0)
            where TStat : IMetric, new()
        {
            // A new TStat is built on every call only to read the metric name from it.
            StatsdClient.Metrics.Counter(getStat(new TStat()), value, sampleRate);
        }

        /// <summary>
        /// Emit a gauge directly. Treat the return type of gauge values in the interface as a float-64
        /// 
        /// Commonly, you update this by first incrementing/decrementing a counter for a long time, to gather some data internally
        /// and then update the gauge periodically, to gauge the overall value of the counter
        /// </summary>
        public static void Gauge<TStat>(Func<TStat, string> getStat, double value)
            where TStat : IMetric, new()
        {
            StatsdClient.Metrics.Gauge(getStat(new TStat()), value);
        }

        /// <summary>
        /// Returns an object that when disposed submits a timer with a new DateTime(0).Add(elapsed of scope)
        /// This is shortcut to initialize or ending a Timer. The stopwatch is started at construction of the object
        /// Example:
        /// using(Metrics.StartTimer("MyTimer"))
        /// {
        /// Do Foo
        /// Do Bar 
        /// }
        /// 
        /// </summary>
        /// <returns>IDisposable submission of timer</returns>
        public static IDisposable StartTimer<TStat>(Func<TStat, string> getStat)
            where TStat : IMetric, new()
        {
            return StatsdClient.Metrics.StartTimer(getStat(new TStat()));
        }

        /// <summary>
        /// Shortcut to run a stopwatch and report the amount of time a function takes in milliseconds
        /// </summary>
        /// <param name="getStat">Selects the name of the timer</param>
        /// <param name="action">Code to time</param>
        public static void Time<TStat>(Func<TStat, string> getStat, Action action)
            where TStat : IMetric, new()
        {
            // StatsdClient takes the action first and the name second, the reverse of this
            // wrapper's order.
            StatsdClient.Metrics.Time(action, getStat(new TStat()));
        }

        /// <summary>
        /// Shortcut to run a stopwatch and report the amount of time a function takes in milliseconds. 
        /// Returns the value in function.
        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="func">Code to time</param>
        /// <param name="getStat">Selects the name of the timer</param>
        /// <returns>Return Value of function</returns>
        public static T Time<T, TStat>(Func<TStat, string> getStat, Func<T> func)
            where TStat : IMetric, new()
        {
            return StatsdClient.Metrics.Time<T>(func, getStat(new TStat()));
        }

        /// <summary>
        /// The same bucketing behavior as StopWatch, but you provide the timing information
        /// </summary>
        public static void Timer<TStat>(Func<TStat, string> getStat, int value, double sampleRate = 1.0)
            where TStat : IMetric, new()
        {
            StatsdClient.Metrics.Timer(getStat(new TStat()), value, sampleRate);
        }
    }
}
