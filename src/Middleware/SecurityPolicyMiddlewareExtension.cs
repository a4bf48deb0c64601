/*
 * Adds the middleware to the pipeline; headers are set before the next delegate runs, so it should
 * come before middleware that writes responses.
 */
using Solroren.ContentSecurityPolicy.SecurityPolicy;
using Microsoft.AspNetCore.Builder;

namespace Solroren.ContentSecurityPolicy.Middleware
{
    public static class SecurityPolicyMiddlewareExtension
    {
        public static IApplicationBuilder UseSolrorenSecurityPolicy(this IApplicationBuilder app, SecurityPolicyOptions options = null )
        {
            // A null argument becomes an empty options object, which UseMiddleware passes to the
            // middleware's options parameter while the services come from dependency injection.
            options ??= new SecurityPolicyOptions();
        
            app.UseMiddleware<SecurityPolicyMiddleware>(options);
            return app;
        }
    }
}
