/*
 * Holds the settings for one directive, bound from configuration or made by the builder; the
 * builder turns each set flag into a source keyword.
 */
using System.Collections.Generic;

namespace Solroren.ContentSecurityPolicy.Models
{
    public class SecurityPolicy
    {
        public string Directive { get; set; }
        public List<string> AllowPaths { get; set; } = new List<string>();
        public bool AllowWildcard { get; set; }
        public bool HttpsOnly { get; set; }
        public bool StrictDynamic { get; set; }
        /// <summary>
        /// Defaults to true, so a configured policy that leaves this out still gets 'self'.
        /// </summary>
        public bool AllowSelf { get; set; } = true;
        public bool AllowUnsafeEval { get; set; }
        public bool AllowUnsafeInline { get; set; }
        public bool AllowBlob { get; set; }
        public bool AllowData { get; set; }
        public bool AllowFileSystem { get; set; }
        public bool AllowMediaStream { get; set; }
        /// <summary>
        /// Adds the quoted 'unsafe-hashed-attributes' keyword, like the other keywords.
        /// </summary>
        public bool AllowUnsafeHashedAttributes { get; set; } 
    }
}
