/*
 * Registers LoggerManager as the one shared ILoggerManager instance in the dependency-injection
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using recapweb.Common;
using recapweb.Interfaces;

namespace recapweb.Extensions
{
    public static class ServiceExtensions
    {
        public static void ConfigureLoggerService(this IServiceCollection services) =>
            services.AddSingleton<ILoggerManager, LoggerManager>();
    }
}
