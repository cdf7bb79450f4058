/*
 * Resets log4net and configures it from MarketData.Logging.config in the executing assembly's
 * directory.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace QuadaRo.MarketData.Interop.CAL
{
    public class ModuleInitializer
    {
        public static void Run()
        {
            LogManager.ResetConfiguration();
            var uri = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            var logConfig = Path.Combine(uri.LocalPath, "MarketData.Logging.config");
            // ConfigureAndWatch reloads logging settings whenever that file changes.
            XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(logConfig));
        }
    }
}
