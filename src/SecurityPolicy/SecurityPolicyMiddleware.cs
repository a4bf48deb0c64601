/*
 * Adds a Content-Security-Policy header to each response when the bound settings are enabled.
 * Paths under /umbraco or /install use the Backoffice policies and every other path uses the
 * Public ones. A fresh builder is made per request with that request's nonce, the configured
 * policies are loaded into it, and the compiled text becomes the header. In every branch the
 * request is passed on to the next delegate exactly once.
 */
using System.Linq;
using System.Threading.Tasks;
using Solroren.ContentSecurityPolicy.Builders;
using Solroren.ContentSecurityPolicy.Services;
using Microsoft.AspNetCore.Http;

namespace Solroren.ContentSecurityPolicy.SecurityPolicy
{
    public class SecurityPolicyMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly SecurityPolicyOptions _options;
        private readonly IContentSecurityPolicySettingsService _settingsService;
        private readonly INonceService _nonceService;

        public SecurityPolicyMiddleware(RequestDelegate next,
            SecurityPolicyOptions options,
            IContentSecurityPolicySettingsService settingsService,
            INonceService nonceService)
        {
            _next = next;
            _options = options;
            _settingsService = settingsService;
            _nonceService = nonceService;
        }

        public async Task Invoke(HttpContext context)
        {
            var settings = _settingsService.GetAppSettings();

            // Null settings, such as when the configuration section is missing, pass the request
            // through untouched, just like Enabled being false.
            if (settings == null || !settings.Enabled)
            {
                await _next.Invoke(context);
                return;
            }

            var policies = settings.Public?.Restrict?.Policies;

            // StartsWithSegments matches whole segments, so "/umbraco/login" uses the Backoffice
            // policies and "/umbracox" stays on Public.
            if (context.Request.Path.StartsWithSegments(new PathString("/umbraco")))
            {
                policies = settings.Backoffice?.Restrict?.Policies;
            }
            else if (context.Request.Path.StartsWithSegments(new PathString("/install")))
            {
                policies = settings.Backoffice?.Restrict?.Policies;
            }

            // A missing section, Restrict or Policies list sends no header, like an empty list.
            if (policies == null || !policies.Any())
            {
                await _next.Invoke(context);
                return;
            }

            // A new builder per request keeps each request's nonce and compiled text apart; the
            // first argument has no effect on the output.
            var builder = new SecurityPolicyBuilder(true, _nonceService.CspNonce());
            foreach (var policy in policies)
            {
                builder.SetPolicy(policy);
            }

            var compiledPolicy = builder.Build();
            // Compiled text can be blank, for example when the only policy is a wildcard
            // default-src, and then no header is added.
            if (!string.IsNullOrWhiteSpace(compiledPolicy))
            {
                context.Response.Headers.Add("Content-Security-Policy",
                    compiledPolicy);
            }

            await _next.Invoke(context);
        }
    }
}
