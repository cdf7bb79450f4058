// Stand-in for the StatsdClient library (not served by the package registry here).
// Once configured, it sends StatsD lines ("prefix.name:value|type[|@rate]") over UDP to the
// configured host and port; before that it sends nothing. Time always runs the action.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace StatsdClient
{
    public class MetricsConfig
    {
        public string StatsdServerName { get; set; }
        public int StatsdServerPort { get; set; }
        public string Prefix { get; set; }
    }

    public static class Metrics
    {
        private static readonly Random Sampler = new Random();
        private static UdpClient _client;
        private static string _prefix;

        public static void Configure(MetricsConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            var client = new UdpClient();
            client.Connect(config.StatsdServerName, config.StatsdServerPort);
            _prefix = string.IsNullOrEmpty(config.Prefix) ? string.Empty : config.Prefix + ".";
            _client = client;
        }

        public static void Counter(string statName, int value = 1, double sampleRate = 1.0)
        {
            Send(statName, value.ToString(CultureInfo.InvariantCulture), "c", sampleRate);
        }

        public static void Gauge(string statName, double value)
        {
            Send(statName, value.ToString(CultureInfo.InvariantCulture), "g", 1.0);
        }

        public static void Timer(string statName, int value, double sampleRate = 1.0)
        {
            Send(statName, value.ToString(CultureInfo.InvariantCulture), "ms", sampleRate);
        }

        public static IDisposable StartTimer(string name)
        {
            return new TimerScope(name);
        }

        public static void Time(Action action, string statName)
        {
            using (StartTimer(statName))
            {
                action();
            }
        }

        public static T Time<T>(Func<T> func, string statName)
        {
            using (StartTimer(statName))
            {
                return func();
            }
        }

        private static void Send(string statName, string value, string type, double sampleRate)
        {
            var client = _client;
            if (client == null) return;
            if (sampleRate < 1.0)
            {
                lock (Sampler)
                {
                    if (Sampler.NextDouble() > sampleRate) return;
                }
            }
            var line = _prefix + statName + ":" + value + "|" + type;
            if (sampleRate < 1.0)
                line += "|@" + sampleRate.ToString(CultureInfo.InvariantCulture);
            var bytes = Encoding.UTF8.GetBytes(line);
            try
            {
                client.Send(bytes, bytes.Length);
            }
            catch (SocketException)
            {
                // StatsD is fire and forget: a lost line is not an error.
            }
        }

        private sealed class TimerScope : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public TimerScope(string name)
            {
                _name = name;
            }

            public void Dispose()
            {
                _watch.Stop();
                Timer(_name, (int)_watch.ElapsedMilliseconds);
            }
        }
    }
}
