using System.Collections.Generic;
using Solroren.ContentSecurityPolicy.Models;

namespace Solroren.ContentSecurityPolicy.AppSettings
{
    /// <summary>
    /// Bound from the "ContentSecurityPolicy" configuration section; Enabled defaults to false, so
    /// nothing is emitted unless set.
    /// </summary>
    public class ContentSecurityPolicy
    {
        public const string SectionName = "ContentSecurityPolicy";
        public bool Enabled { get; set; } = false;
        public Section Backoffice { get; set; }

        public Section Public { get; set; }
    }

    public class Section
    {
        public Restrict Restrict { get; set; }
    }

    public class Restrict
    {
        /// <summary>
        /// Null when the config omits it; the middleware then sends no header.
        /// </summary>
        public IEnumerable<Models.SecurityPolicy> Policies { get; set; }
    }
}
