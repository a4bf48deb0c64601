// The full Umbraco CMS can't boot on these machines, so this site does Umbraco's part with
// Umbraco's own classes: it discovers the composers, builds the container, starts and stops the
// components, and serves one page standing in for a site's templates.
using Solroren.ContentSecurityPolicy;
using Solroren.ContentSecurityPolicy.Middleware;
using Solroren.ContentSecurityPolicy.Services;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Logging;

var builder = WebApplication.CreateBuilder(args);
var accessor = new HttpContextAccessor();
builder.Services.AddSingleton<IHttpContextAccessor>(accessor);

var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
var appCaches = new AppCaches(new ObjectCacheAppCache(), new HttpContextRequestAppCache(accessor),
    new IsolatedCaches(_ => new ObjectCacheAppCache()));
var plugin = typeof(SolrorenComposer).Assembly;
var typeFinder = new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(),
    new DefaultUmbracoAssemblyProvider(plugin, loggerFactory), null);
var typeLoader = new TypeLoader(typeFinder, loggerFactory.CreateLogger<TypeLoader>(), new[] { plugin });
new UmbracoBuilder(builder.Services, builder.Configuration, typeLoader, loggerFactory, new NoopProfiler(), appCaches)
    .AddComposers()
    .Build();

var app = builder.Build();
var components = app.Services.GetRequiredService<ComponentCollection>();
await components.InitializeAsync(false, CancellationToken.None);

app.UseSolrorenSecurityPolicy();
app.Run(context =>
{
    var nonce = context.RequestServices.GetRequiredService<INonceService>().CspNonce();
    context.Response.ContentType = "text/html";
    return context.Response.WriteAsync(
        $"<!DOCTYPE html><html><body><script nonce=\"{nonce}\">console.log('ok');</script></body></html>");
});

await app.RunAsync();
await components.TerminateAsync(false, CancellationToken.None);
