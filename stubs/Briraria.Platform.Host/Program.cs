// Заглушка хоста платформы производителя: создаёт Startup модуля, вызывает его три метода, подключает
// контроллеры модуля, аутентификацию и авторизацию. Запуск: dotnet run --project stubs/Briraria.Platform.Host -- --urls http://127.0.0.1:5000
using Briraria.Delo.Identity.Module;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Module.Authentication;
using Briraria.Platform.Identity.Module.Controllers;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);

var module = new Startup(builder.Configuration);
module.ConfigureServices(builder.Services);
var authentication = builder.Services.AddAuthentication("BrirariaAnySession");
module.ConfigureAuthenticationServices(authentication);
// Вместо Kerberos и внешнего OpenID-провайдера
authentication.AddScheme<AuthenticationSchemeOptions, NegotiateStandInHandler>("Negotiate", null);
authentication.AddScheme<AuthenticationSchemeOptions, ExternalProviderStandInHandler>(builder.Configuration["Authentication:ExternalProvider"], null);
authentication.AddCookie("BrirariaExternal");
builder.Services.AddHttpClient("Backends");
builder.Services.AddControllers()
    .AddApplicationPart(typeof(Startup).Assembly)
    .AddApplicationPart(typeof(AccountController).Assembly);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
module.Configure(app, app.Environment);
app.MapControllers();

// Внешний провайдер (заглушка): вызывающий называет внешний идентификатор externalId или ошибку error
app.MapGet("/external-provider/{scheme}/authorize", async (HttpContext context, string scheme, string redirect_uri, string externalId, string error) =>
{
    if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var redirect) || redirect.Authority != context.Request.Host.Value)
        return Results.BadRequest("redirect_uri");
    var separator = redirect_uri.Contains('?') ? "&" : "?";
    if (!string.IsNullOrEmpty(error))
        return Results.Redirect($"{redirect_uri}{separator}remoteError={Uri.EscapeDataString(error)}");
    var claims = string.IsNullOrEmpty(externalId) ? [] : new[] { new Claim(ClaimTypes.NameIdentifier, externalId) };
    await context.SignInAsync("BrirariaExternal", new ClaimsPrincipal(new ClaimsIdentity(claims, scheme)),
        new AuthenticationProperties(new Dictionary<string, string> { ["provider"] = scheme }));
    return Results.Redirect(redirect_uri);
});

// Межсерверный запрос к бэкенду из настройки Backends:{имя} с сессией текущего пользователя (IHttpIdentityHelper)
app.MapGet("/platform/backends/{backend}/{**path}", async (HttpContext context, string backend, string path,
    IHttpIdentityHelper identityHelper, IHttpClientFactory clientFactory) =>
{
    var address = app.Configuration[$"Backends:{backend}"];
    if (address == null)
        return Results.NotFound();
    var message = new HttpRequestMessage(HttpMethod.Get, $"{address.TrimEnd('/')}/{path}{context.Request.QueryString}");
    await identityHelper.AddIdentityAsync(message, context.RequestAborted);
    var response = await clientFactory.CreateClient("Backends").SendAsync(message, context.RequestAborted);
    return Results.Text(await response.Content.ReadAsStringAsync(), statusCode: (int)response.StatusCode);
}).RequireAuthorization("BrirariaRegularSchemaPolicy");
app.Run();

public partial class Program;
