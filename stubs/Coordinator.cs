// Stand-in for the maker's Coordinator library, which can't be had here: the logger, this
// instance's id and the connection strings, as src/ calls them.
using System;

namespace Coordinator
{
    /// <summary>
    /// Writes trace lines and errors to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }

        public static void Error(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
            Console.Error.WriteLine(exception);
        }
    }

    public static class Execution
    {
        /// <summary>
        /// This instance's id. It must stay the same across restarts, since the last handled event
        /// is kept under it.
        /// </summary>
        public static string InstanceId { get; set; } = Environment.MachineName;
    }

    public static class ConfigurationManager
    {
        /// <summary>
        /// Read from the environment variable ConnectionStrings__name.
        /// </summary>
        public static string GetConnectionString(string name)
        {
            return Environment.GetEnvironmentVariable("ConnectionStrings__" + name);
        }
    }
}
