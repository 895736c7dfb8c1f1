using Microsoft.Extensions.DependencyInjection;
using wsShared.Filters;

namespace wsShared.Extensions
{
    public static class GeoTrackAuthExtensions
    {
        /// <summary>
        /// Registers the auth filter globally, so every MVC action is checked unless it allows
        /// anonymous access, and the memory cache that the filter resolves.
        /// </summary>
        public static IServiceCollection AddGeoTrackAuth(this IServiceCollection services)
        {
            services.AddMemoryCache();
            services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(options =>
            {
                options.Filters.Add<GeoTrackAuthFilter>();
            });

            return services;
        }
    }
}
