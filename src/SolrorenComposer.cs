/*
 * Registers the component and the two services the middleware takes through its constructor; the
 * nonce service is a singleton but reads its value from the request cache.
 */
using Solroren.ContentSecurityPolicy.Services;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Solroren.ContentSecurityPolicy
{
    public class SolrorenComposer : IComposer
    {
        public void Compose(IUmbracoBuilder builder)
        {
            builder.Components().Append<ContentSecurityPolicyComponent>();

            builder.Services.AddSingleton<IContentSecurityPolicySettingsService, ContentSecurityPolicySettingsService>();
            builder.Services.AddSingleton<INonceService, NonceService>();
            
        }
    }
}
