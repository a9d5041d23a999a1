// Stand-in for the Smartstore host program (Smartstore.Web): the shop that loads the QUALARA modules.
// Binds 127.0.0.1 only; installs itself and the modules on first start (SQLite under App_Data).
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Smartstore.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var port = new Uri((builder.Configuration["urls"] ?? "http://127.0.0.1:5000").Split(';')[0].Replace("*", "127.0.0.1").Replace("+", "127.0.0.1")).Port;
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port));

// A module's catch-all log filter rule would otherwise open the framework's debug output
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("System", LogLevel.Warning);

var host = new ShopHost(builder.Configuration, builder.Environment);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
host.ConfigureServices(builder.Services);
builder.Host.ConfigureContainer<ContainerBuilder>(host.ConfigureContainer);

var app = builder.Build();
await host.InstallAsync(app.Services);
host.Configure(app);
app.Run();

public partial class Program { }
