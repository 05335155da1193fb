/*
 * Runs the app as a Windows service host. It stores the host configuration in ConfigHelper.Config
 * before registering Worker, so Worker can read its settings from there.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorsaNia.Helper;

namespace DorsaNia
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((hostContext, services) =>
                {
                   ConfigHelper.Config.Configuration = hostContext.Configuration;
                   services.AddHostedService<Worker>();
                });
    }
}
