using Autofac;
using Autofac.Extensions.DependencyInjection;

KeyLoader.ApplyPrimaryKey();
KeyLoader.ApplySecondaryKey();

var builder = WebApplication.CreateBuilder(args);

// The server's own services live in one container; the web host runs on a child scope of it.
var containerBuilder = new ContainerBuilder();
containerBuilder.RegisterInstance<IConfiguration>(builder.Configuration);
var container = containerBuilder.Build();

builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container.BeginLifetimeScope()));
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();
app.UseRouting();
app.MapControllers();
app.Run();

public partial class Program;
