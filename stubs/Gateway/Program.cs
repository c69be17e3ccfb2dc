// Stand-in for the payment gateway, which cannot be had here. It answers the API that the
// applications call (POST /acqapi/service.ashx), and serves the 3-D Secure ACS page and the
// hosted payment page, keeping its state in memory and its data in appsettings.json.
// Start: dotnet run --project stubs/Gateway -- --urls http://localhost:5100
using Gateway;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton<GatewayState>();

var app = builder.Build();
app.MapControllers();
app.Run();
