using Beltatra.Domain.Knowledge;
using Beltatra.Domain.Spaces;
using Beltatra.GitHub;
using Beltatra.Infrastructure;
using Beltatra.Infrastructure.Knowledge;
using Beltatra.Infrastructure.Loop;
using Beltatra.Infrastructure.Routines;
using Beltatra.Infrastructure.Spaces;
using Beltatra.Packages;
using Beltatra.Runtime;

var builder = WebApplication.CreateBuilder(args);

// The options are bound once the configuration is whole, so settings given by a host or a test count too.
builder.Services.AddSingleton(provider =>
{
    var options = provider.GetRequiredService<IConfiguration>().GetSection("Beltatra").Get<BeltatraOptions>() ?? new BeltatraOptions();
    options.DataFolder = Path.Combine(provider.GetRequiredService<IWebHostEnvironment>().ContentRootPath, options.DataFolder);
    return options;
});
builder.Services.AddSingleton<AgentConnections>();
builder.Services.AddSingleton<AgentLoop>();
builder.Services.AddSingleton<JobStopper>();
builder.Services.AddSingleton<SpaceService>();
builder.Services.AddSingleton<ItemActForms>();
builder.Services.AddSingleton<SpaceItemActs>();
builder.Services.AddSingleton<ISpaceItems>(provider => provider.GetRequiredService<SpaceItemActs>());
builder.Services.AddSingleton<SpaceLiveDetails>();
builder.Services.AddSingleton<RoutineCoordinator>();
builder.Services.AddSingleton<IKnowledgeStore, JsonKnowledgeStore>();

// The packaged apps: each adds its services, its connector among them.
IBeltatraApp[] apps = [new GitHubPackage()];
foreach (var packaged in apps)
    packaged.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
ProfileRoutes.Map(app);
SpaceItemRoutes.Map(app);
app.Run();
