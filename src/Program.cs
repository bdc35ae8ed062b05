using JALTENIA.WebServiceGateway;
using JALTENIA.WebServiceGateway.Configuration;
using JALTENIA.WebServiceGateway.Database;
using Microsoft.EntityFrameworkCore;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
// As a Windows service the content root is the executable folder, where GenerateAndApply() writes.
builder.Host.UseWindowsService();
builder.Configuration.AddJsonFile("appsettings.Generated.json", optional: true);
builder.Services.AddDbContext<WsgDbContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("Wsg")));
builder.Services.AddScoped<ConfigurationGeneratorService>();
builder.Services.AddReverseProxy().LoadFromConfig(builder.Configuration.GetSection("ReverseProxy"));
// The Jaltenia sign-in is not part of this program: these policies only keep YARP from refusing
// routes that name them, and those routes refuse unauthenticated requests.
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy(nameof(WsgAuthorizationPolicy.JalteniaLogin), policy => policy.RequireAuthenticatedUser());
    options.AddPolicy(nameof(WsgAuthorizationPolicy.JalteniaCookie), policy => policy.RequireAuthenticatedUser());
});

WebApplication app = builder.Build();
using (IServiceScope scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<WsgDbContext>().Database.EnsureCreated();
    await scope.ServiceProvider.GetRequiredService<ConfigurationGeneratorService>().GenerateAndApply();
}
app.MapReverseProxy();
app.Run();
