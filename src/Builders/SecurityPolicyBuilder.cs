/*
 * Turns a set of per-directive policies into one Content-Security-Policy header value. Policies
 * sit in a list with at most one entry per directive. SetPolicy swaps in whole objects, while
 * AddSource and the fluent Set methods fetch or create a directive's entry through GetPolicy and
 * change one value on it. Every change marks the builder dirty, and Build then joins the text of
 * each policy in list order and caches the result until the next change. Only directives in the
 * allowed list are accepted, and a nonce given at construction is added to each directive that
 * does not allow unsafe-inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solroren.ContentSecurityPolicy.Models;

namespace Solroren.ContentSecurityPolicy.Builders
{
    public class SecurityPolicyBuilder
    {
        private readonly bool _supportOlderBrowsers;
        private readonly string _nonce;
        /// <summary>
        /// Starts true so the first Build call compiles, even when no policy has been set; every
        /// mutator sets it again.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Cached output of the last compile; it is returned unchanged while _dirty is false.
        /// </summary>
        private string compiledPolicy = string.Empty;

        private List<Models.SecurityPolicy>
            _policies = new List<Models.SecurityPolicy>();

        /// <summary>
        /// Both SetPolicy and GetPolicy check against this list with an exact, case-sensitive
        /// match, so "Script-Src" is rejected with an exception.
        /// </summary>
        private readonly List<string> _allowedDirectives = new List<string>
        {
            "default-src",
            "child-src",
            "connect-src",
            "font-src",
            "form-action",
            "frame-src",
            "frame-ancestors",
            "img-src",
            "media-src",
            "object-src",
            "script-src",
            "script-src-elem",
            "script-src-attr",
            "style-src",
            "worker-src",
            "base-uri"
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityPolicyBuilder"/> class.
        /// </summary>
        /// <param name="supportOlderBrowsers">if set to <c>true</c> [support older browsers].</param>
        public SecurityPolicyBuilder(bool supportOlderBrowsers = true, string nonce = null)
        {
            _supportOlderBrowsers = supportOlderBrowsers;
            _nonce = nonce;
        }

        /// <summary>
        /// Takes the caller's object by reference, so later fluent setters on the same directive
        /// change that object too.
        /// </summary>
        public void SetPolicy(Models.SecurityPolicy policy)
        {
            if (!_allowedDirectives.Contains(policy.Directive))
            {
                throw new Exception($"The directive {policy.Directive} is not currently supported.");
            }

            // A replaced directive is removed and re-added at the end, so replacing "default-src"
            // in the list [default-src, img-src] gives the output order img-src then default-src.
            var index = _policies.FindIndex(x => x.Directive == policy.Directive);
            if (index >= 0)
            {
                _policies.RemoveAt(index);
                _policies.Add(policy);
            }
            else
            {
                _policies.Add(policy);
            }

            _dirty = true;
        }

        /// <summary>
        /// Each policy yields text ending in ";", and the pieces are joined with no separator, so
        /// two policies give for example "img-src 'self';script-src 'self';".
        /// </summary>
        public string Build()
        {
            if (!_dirty)
            {
                return compiledPolicy;
            }

            // Resets before the loop because += appends; without it a rebuild would repeat the
            // earlier text.
            compiledPolicy = string.Empty;
            foreach (var policy in _policies)
            {
                compiledPolicy += BuildPolicy(policy);
            }

            _dirty = false;
            return compiledPolicy;
        }

        /// <summary>
        /// Keywords are added in a fixed order, whatever order the flags were set in. For
        /// script-src with AllowSelf true, AllowPaths ["/js"] and nonce "ab", the result is
        /// "script-src 'self' /js 'nonce-ab';".
        /// </summary>
        private string BuildPolicy(Models.SecurityPolicy policy)
        {
            var settings = new List<string>();
            // A wildcard default-src is left out, which allows everything; any other directive
            // is written as "*", as leaving it out would fall back to default-src.
            if (policy.AllowWildcard)
            {
                // if we allow everything for this directive
                return policy.Directive == "default-src" ? string.Empty : $"{policy.Directive} *;";
            }

            if (policy.AllowSelf)
            {
                settings.Add("'self'");
            }

            // All paths go in as one space-joined entry, so ["/a", "/b"] adds "/a /b".
            if (policy.AllowPaths.Any())
            {
                settings.Add(string.Join(" ", policy.AllowPaths) ?? "");
            }

            // if the user hasn't configured 'unsafe-inline' and we've been passed a nonce
            // then add a nonce to the directive
            if (!policy.AllowUnsafeInline && !string.IsNullOrWhiteSpace(_nonce))
            {
                settings.Add($"'nonce-{_nonce}'");
            }

            if (policy.AllowUnsafeEval)
            {
                settings.Add("'unsafe-eval'");
            }

            if (policy.AllowUnsafeInline)
            {
                settings.Add("'unsafe-inline'");
            }

            if (policy.AllowBlob)
            {
                settings.Add("blob:");
            }

            if (policy.AllowData)
            {
                settings.Add("data:");
            }

            if (policy.AllowMediaStream)
            {
                settings.Add("mediastream:");
            }

            if (policy.AllowFileSystem)
            {
                settings.Add("filesystem:");
            }

            if (policy.HttpsOnly)
            {
                settings.Add("https:");
            }

            if (policy.StrictDynamic)
            {
                settings.Add("'strict-dynamic'");
            }

            if (policy.AllowUnsafeHashedAttributes)
            {
                settings.Add("'unsafe-hashed-attributes'");
            }

            return $"{policy.Directive} {string.Join(" ", settings)};";
        }

        /// <summary>
        /// Returns the stored entry for a directive, creating one with an empty path list when none
        /// exists; that new entry takes the model's defaults, so AllowSelf is already true.
        /// </summary>
        private Models.SecurityPolicy GetPolicy(string directive)
        {
            if (!_allowedDirectives.Contains(directive))
            {
                throw new Exception($"The directive {directive} is not currently supported.");
            }

            var policy = _policies.FirstOrDefault(x => x.Directive == directive);
            if (policy == null)
            {
                _policies.Add(new Models.SecurityPolicy() { Directive = directive, AllowPaths = new List<string>() });
                policy = _policies.FirstOrDefault(x => x.Directive == directive);
            }

            return policy;
        }

        public SecurityPolicyBuilder AddSource(string directive, string path)
        {
            // Marked dirty before GetPolicy runs, so the flag is set even if GetPolicy throws for
            // an unsupported directive.
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowPaths.Add(path);
            return this;
        }

        /// <summary>
        /// Each setter below follows the AddSource pattern: mark dirty, fetch or create the
        /// directive's entry, set one value, and return the builder for chaining.
        /// </summary>
        public SecurityPolicyBuilder SetUnsafeEval(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowUnsafeEval = allow;
            return this;
        }

        public SecurityPolicyBuilder SetUnsafeInline(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowUnsafeInline = allow;
            return this;
        }

        public SecurityPolicyBuilder SetUnsafeHashedAttributes(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowUnsafeHashedAttributes = allow; 
            return this;
        }

        public SecurityPolicyBuilder SetBlob(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowBlob = allow;
            return this;
        }
        
        public SecurityPolicyBuilder SetFileSystem(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowFileSystem = allow;
            return this;
        }
        
        public SecurityPolicyBuilder SetData(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowData = allow;
            return this;
        }

        public SecurityPolicyBuilder SetMediaStream(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowMediaStream = allow;
            return this;
        }

        public SecurityPolicyBuilder SetSelf(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowSelf = allow;
            return this;
        }

        public SecurityPolicyBuilder SetWildcard(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.AllowWildcard = allow;
            return this;
        }

        public SecurityPolicyBuilder SetHttpsOnly(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.HttpsOnly = allow;
            return this;
        }

        public SecurityPolicyBuilder SetStrictDynamic(string directive, bool allow)
        {
            _dirty = true;
            var policy = GetPolicy(directive);
            policy.StrictDynamic = allow;
            return this;
        }
    }
}
