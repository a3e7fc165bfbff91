/*
 * Registers the core services on a service collection. At present that is only logging, and the
 * same collection is returned so calls can be chained.
 */
using System.Collections.Concurrent;
using TalroNix.OnePassword.Core.LocalDatabase;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TalroNix.OnePassword
{
    public static class CoreServicesExtensions
    {
        public static IServiceCollection AddCore(this IServiceCollection services)
        {
            services.AddLogging();
            return services;
        }
    }
}
