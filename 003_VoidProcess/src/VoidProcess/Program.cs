/*
 * Starts the web host, configured by Startup, and blocks until shutdown.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

namespace VoidProcess
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        /// <summary>
        /// Default builder supplies configuration, logging and Kestrel.
        /// </summary>
        public static IWebHost BuildWebHost(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .Build();
    }
}
