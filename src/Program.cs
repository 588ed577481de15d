/*
 * Builds the host with controllers and SignalR, gives the built services to MyServiceLocator for
 * DebugHub's static context, then maps the hub and runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddSignalR();

var app = builder.Build();
MyServiceLocator.Init(app.Services);
app.MapControllers();
app.MapHub<NorraVel.DebugHub>("/debugHub");
app.Run();

public partial class Program
{
}
