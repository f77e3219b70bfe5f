// Заглушка хоста платформы производителя: создаёт Startup модуля, вызывает его три метода, подключает
// контроллеры модуля, аутентификацию и авторизацию. Запуск: dotnet run --project stubs/Briraria.Platform.Host -- --urls http://127.0.0.1:5000
using Briraria.Delo.Identity.Module;
using Briraria.Platform.Identity.Module.Authentication;
using Briraria.Platform.Identity.Module.Controllers;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);

var module = new Startup(builder.Configuration);
module.ConfigureServices(builder.Services);
var authentication = builder.Services.AddAuthentication("BrirariaSession");
module.ConfigureAuthenticationServices(authentication);
// Вместо Kerberos и внешнего OpenID-провайдера
authentication.AddScheme<AuthenticationSchemeOptions, NegotiateStandInHandler>("Negotiate", null);
authentication.AddScheme<AuthenticationSchemeOptions, ExternalProviderStandInHandler>(builder.Configuration["Authentication:ExternalProvider"], null);
authentication.AddCookie("BrirariaExternal");
builder.Services.AddControllers()
    .AddApplicationPart(typeof(Startup).Assembly)
    .AddApplicationPart(typeof(AccountController).Assembly);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
module.Configure(app, app.Environment);
app.MapControllers();
app.Run();

public partial class Program;
