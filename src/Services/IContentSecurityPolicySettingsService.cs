/*
 * Supplies the bound settings object the middleware reads for each request.
 */
namespace Solroren.ContentSecurityPolicy.Services
{
    public interface IContentSecurityPolicySettingsService
    {
        AppSettings.ContentSecurityPolicy GetAppSettings();
    }
}
