/*
 * Registered by the composer with weight 200; both hooks do nothing.
 */
using Umbraco.Cms.Core.Composing;

namespace Solroren.ContentSecurityPolicy
{
    [Weight(200)]
    public class ContentSecurityPolicyComponent : IComponent
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }
    }
}
