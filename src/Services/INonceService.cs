/*
 * Supplies the nonce the builder writes into every qualifying directive.
 */
namespace Solroren.ContentSecurityPolicy.Services
{
    public interface INonceService
    {
        string CspNonce();
    }
}
