/*
 * Binds the ContentSecurityPolicy configuration section once and returns that same object
 * afterwards. As a singleton, it keeps the first bound values for the life of the app.
 */
using Solroren.ContentSecurityPolicy.AppSettings;
using Microsoft.Extensions.Configuration;

namespace Solroren.ContentSecurityPolicy.Services
{
    public class ContentSecurityPolicySettingsService : IContentSecurityPolicySettingsService
    {
        private readonly IConfiguration _configuration;
        private AppSettings.ContentSecurityPolicy _appSettings;
        
        public ContentSecurityPolicySettingsService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public AppSettings.ContentSecurityPolicy GetAppSettings()
        {
            // A null bind result is not stored, so when the section is missing the lookup runs
            // again on every call.
            if (_appSettings == null)
            {
                _appSettings = _configuration.GetSection(AppSettings.ContentSecurityPolicy.SectionName)
                    .Get<AppSettings.ContentSecurityPolicy>();
            }

            return _appSettings;
        }
    }
}
