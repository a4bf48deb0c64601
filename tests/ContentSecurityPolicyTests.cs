/*
 * Checks the policy plug-in both end to end and in parts. The Site helper boots it from a JSON
 * settings string and runs one request per Get call. Other tests drive SecurityPolicyBuilder
 * directly and compare its Build output character by character. The expected strings fix the
 * format: each directive ends in a semicolon with no space after it, sources follow the directive
 * name in a set order, and the nonce in the header is the same value the page reads during that
 * request.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Solroren.ContentSecurityPolicy.Builders;
using Solroren.ContentSecurityPolicy.Services;
using Umbraco.Cms.Core.Composing;
using Xunit;

namespace Solroren.ContentSecurityPolicy.Tests
{
    public class ContentSecurityPolicyTests
    {
        /// <summary>
        /// Public restricts default-src and img-src, and img-src adds one host and data:. The
        /// backoffice default-src allows unsafe-inline and unsafe-eval. No policy here sets self,
        /// yet the expected headers start with 'self', so self is on unless turned off.
        /// </summary>
        private const string Settings = @"{ ""ContentSecurityPolicy"": { ""Enabled"": true,
            ""Public"": { ""Restrict"": { ""Policies"": [
                { ""Directive"": ""default-src"" },
                { ""Directive"": ""img-src"", ""AllowPaths"": [ ""https://cdn.example.com"" ], ""AllowData"": true } ] } },
            ""Backoffice"": { ""Restrict"": { ""Policies"": [
                { ""Directive"": ""default-src"", ""AllowUnsafeInline"": true, ""AllowUnsafeEval"": true } ] } } } }";

        /// <summary>
        /// 'unsafe-eval' is written before 'unsafe-inline', whatever order the settings name them
        /// in.
        /// </summary>
        private const string Backoffice = "default-src 'self' 'unsafe-eval' 'unsafe-inline';";

        [Fact]
        public void Composer_RegistersServicesAndComponent()
        {
            var services = new Site(Settings).Services;

            // Resolving through the provider proves that the composer, found by Umbraco's type
            // loader, registered both services under their interfaces and added the component to
            // the collection.
            Assert.IsType<NonceService>(services.GetRequiredService<INonceService>());
            Assert.IsType<ContentSecurityPolicySettingsService>(
                services.GetRequiredService<IContentSecurityPolicySettingsService>());
            Assert.Contains(services.GetRequiredService<ComponentCollection>(), c => c is ContentSecurityPolicyComponent);
        }

        [Fact]
        public async Task Header_FollowsPublicOrBackofficeRulesByPath()
        {
            var site = new Site(Settings);

            // Get returns the nonce the page read, so the header must embed that same value in
            // both directives.
            var (header, nonce) = await site.Get("/");
            Assert.Equal($"default-src 'self' 'nonce-{nonce}';img-src 'self' https://cdn.example.com 'nonce-{nonce}' data:;",
                header);
            // The backoffice rule allows unsafe-inline, so it carries no nonce.
            Assert.Equal(Backoffice, (await site.Get("/umbraco/backoffice")).Header);
            // /install gets the backoffice policy too.
            Assert.Equal(Backoffice, (await site.Get("/install")).Header);
            // /umbracoX only shares the prefix, so it gets the public policy with a nonce.
            Assert.StartsWith("default-src 'self' 'nonce-", (await site.Get("/umbracoX")).Header);
        }

        [Fact]
        public async Task Nonce_IsSharedWithinARequestAndNewForTheNext()
        {
            var site = new Site(Settings);

            var (header, nonce) = await site.Get("/");
            // Both requests share one Site and one service provider, so a different nonce shows
            // that the value is made per request.
            var (_, next) = await site.Get("/");

            Assert.Contains($"'nonce-{nonce}'", header);
            Assert.NotEqual(nonce, next);
        }

        [Fact]
        public void Builder_JoinsFluentSettings()
        {
            // Trace: script-src has 'self' by default, then the added host, the nonce, and the two
            // flags in that order. img-src drops 'self', keeps the nonce and writes blob: before
            // https:.
            var builder = new SecurityPolicyBuilder(nonce: "abc")
                .AddSource("script-src", "https://js.example.com")
                .SetStrictDynamic("script-src", true)
                .SetUnsafeHashedAttributes("script-src", true)
                .SetSelf("img-src", false)
                .SetBlob("img-src", true)
                .SetHttpsOnly("img-src", true);

            Assert.Equal("script-src 'self' https://js.example.com 'nonce-abc' 'strict-dynamic' 'unsafe-hashed-attributes';img-src 'nonce-abc' blob: https:;",
                builder.Build());
        }

        /// <summary>
        /// These are four settings with nothing to apply: disabled, no section, enabled without a
        /// public policy, and an empty policy list. In each case no header is sent, but the page
        /// still runs and gets a nonce.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""ContentSecurityPolicy"": { ""Enabled"": false } }")]
        [InlineData("{ }")]
        [InlineData(@"{ ""ContentSecurityPolicy"": { ""Enabled"": true } }")]
        [InlineData(@"{ ""ContentSecurityPolicy"": { ""Enabled"": true, ""Public"": { ""Restrict"": { ""Policies"": [ ] } } } }")]
        public async Task Middleware_SendsNoHeaderAndPassesOn_WhenNothingApplies(string json)
        {
            var (header, nonce) = await new Site(json).Get("/");

            Assert.Null(header);
            Assert.NotNull(nonce);
        }

        [Fact]
        public async Task UnsupportedDirective_Throws()
        {
            var site = new Site(@"{ ""ContentSecurityPolicy"": { ""Enabled"": true,
                ""Public"": { ""Restrict"": { ""Policies"": [ { ""Directive"": ""script"" } ] } } } }");

            // An unknown directive such as script fails when the request builds the policy.
            await Assert.ThrowsAsync<Exception>(() => site.Get("/"));
            // Img-src differs from img-src only in case, and it still throws, so directive names
            // are matched exactly.
            Assert.Throws<Exception>(() => new SecurityPolicyBuilder().SetData("Img-src", true));
        }

        [Fact]
        public void Builder_RepeatedDirectiveReplacesAndMovesToTheEnd()
        {
            var builder = new SecurityPolicyBuilder();
            builder.SetPolicy(new Models.SecurityPolicy { Directive = "default-src" });
            builder.SetPolicy(new Models.SecurityPolicy { Directive = "img-src" });
            // Setting default-src again replaces the first entry, so it appears once and now comes
            // after img-src.
            builder.SetPolicy(new Models.SecurityPolicy { Directive = "default-src", AllowBlob = true });

            Assert.Equal("img-src 'self';default-src 'self' blob:;", builder.Build());
        }

        [Fact]
        public void Builder_WritesWildcardAndRebuildsAfterAChange()
        {
            var builder = new SecurityPolicyBuilder().SetWildcard("default-src", true).SetWildcard("img-src", true)
                .SetSelf("font-src", true);
            // With the wildcard set, img-src writes only * and drops its default 'self'. The
            // expected output has no default-src entry.
            Assert.Equal("img-src *;font-src 'self';", builder.Build());

            // Build is called again after a change and shows that change, so its earlier result is
            // not reused.
            builder.SetUnsafeEval("font-src", true);
            Assert.Equal("img-src *;font-src 'self' 'unsafe-eval';", builder.Build());
        }
    }
}
