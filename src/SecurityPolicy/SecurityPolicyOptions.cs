/*
 * Empty options type passed to the middleware; it carries no settings.
 */
namespace Solroren.ContentSecurityPolicy.SecurityPolicy
{
    public class SecurityPolicyOptions
    {
      
    }
}
