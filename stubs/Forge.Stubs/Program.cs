// Stand-ins for the outside services the product calls (not the services themselves). One small
// web program serves each of them under its own routes, on this machine only:
//   dotnet run --project stubs/Forge.Stubs --urls http://127.0.0.1:5199
namespace Forge.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        OpenAIResponses.Map(app);
        AnthropicMessages.Map(app);
        LicenseServer.Map(app);
        SytatoAsk.Map(app);
        UpdateManifest.Map(app);
        return app;
    }

    // "app-server" runs the Codex CLI stand-in on standard input and output instead of the web program.
    public static async Task Main(string[] args) => await (args is ["app-server", ..] ? CodexAppServer.RunAsync(Console.In, Console.Out) : Build(args).RunAsync());
}
