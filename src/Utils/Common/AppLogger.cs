using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// One logger factory for the process, writing to the console at its default level.
    /// </summary>
    public static class AppLogger
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddConsole());

        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type);
        }
    }
}
