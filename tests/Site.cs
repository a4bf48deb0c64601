/*
 * Boots the plug-in from a JSON settings string and runs single requests through the resulting
 * pipeline. The constructor loads the JSON as configuration and lets Umbraco's type loader find
 * the composer in the plug-in assembly to register its services. It then places the policy
 * middleware before a terminal page that stores the nonce it reads in the request's Items. Get
 * points the shared accessor at a fresh context before each run, then reads back the header and
 * that stored nonce.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solroren.ContentSecurityPolicy.Middleware;
using Solroren.ContentSecurityPolicy.Services;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Logging;

namespace Solroren.ContentSecurityPolicy.Tests
{
    /// <summary>
    /// Joins the plug-in as a site does: Umbraco's builder discovers the composer, and the
    /// pipeline runs the middleware before a page that reads the nonce.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// One accessor lasts as long as the Site. The request cache reads it, and Get points it at
        /// each new context.
        /// </summary>
        private readonly HttpContextAccessor _accessor = new HttpContextAccessor();
        private readonly RequestDelegate _pipeline;

        public Site(string json)
        {
            var config = new ConfigurationBuilder()
                .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)))
                .Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton<IConfiguration>(config);
            var loggerFactory = LoggerFactory.Create(_ => { });
            // NoAppCache keeps nothing, so the runtime and isolated caches carry no state from one
            // request to the next.
            var appCaches = new AppCaches(NoAppCache.Instance, new HttpContextRequestAppCache(_accessor),
                new IsolatedCaches(_ => NoAppCache.Instance));
            // Scanning is limited to the plug-in assembly, so the composers found come only from
            // it.
            var typeFinder = new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(),
                new DefaultUmbracoAssemblyProvider(typeof(SolrorenComposer).Assembly, loggerFactory), null);
            var typeLoader = new TypeLoader(typeFinder, loggerFactory.CreateLogger<TypeLoader>(),
                new[] { typeof(SolrorenComposer).Assembly });
            new UmbracoBuilder(services, config, typeLoader, loggerFactory, new NoopProfiler(), appCaches)
                .AddComposers()
                .Build();
            // The provider is built only after the composers have registered, so it holds the
            // plug-in's services.
            Services = services.BuildServiceProvider();

            var app = new ApplicationBuilder(Services);
            app.UseSolrorenSecurityPolicy();
            // This terminal page runs only when the middleware passes the request on.
            app.Run(context =>
            {
                context.Items["page-nonce"] = Services.GetRequiredService<INonceService>().CspNonce();
                return Task.CompletedTask;
            });
            _pipeline = app.Build();
        }

        public IServiceProvider Services { get; }

        /// <summary>
        /// Returns the header sent and the nonce the page read, or null when the page did not run.
        /// </summary>
        public async Task<(string Header, string PageNonce)> Get(string path)
        {
            var context = new DefaultHttpContext();
            context.Request.Path = path;
            // The accessor is set before the pipeline runs, so anything that reads the current
            // context through it sees this request.
            _accessor.HttpContext = context;
            await _pipeline(context);
            var header = context.Response.Headers.ContentSecurityPolicy;
            // A missing header has a Count of zero and is returned as null.
            return (header.Count == 0 ? null : header.ToString(), (string)context.Items["page-nonce"]);
        }
    }
}
