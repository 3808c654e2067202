// Stand-in for the sync/account server the app talks to (SyncApiBaseUrl). Builds the minimal-API
// app: its state from the data file (--data path, else data.json beside the program) and every
// endpoint the client calls. Listens on http://127.0.0.1:5180 unless --urls says otherwise; tests
// build it in-process with their own data file and port.
namespace SyncServer;

public static class SyncServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5180";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(SyncServerApp).Assembly.GetName().Name
        });
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);

        var configured = builder.Configuration["data"];
        var dataPath = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppContext.BaseDirectory, "data.json")
            : Path.GetFullPath(configured);
        var state = new ServerState(DataFile.Load(dataPath));
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        // Every answer names its request, as the client reads X-Trace-Id on refusals.
        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Trace-Id"] = context.TraceIdentifier;
            await next(context);
        });
        AccountEndpoints.Map(app);
        ProfileEndpoints.Map(app);
        SyncEndpoints.Map(app);
        SportsEndpoints.Map(app);
        AppEndpoints.Map(app);
        ProviderEndpoints.Map(app);
        app.Logger.LogInformation("Servidor de sincronización (stand-in): {Count} cuenta(s) de {Path}", state.Accounts.Count, dataPath);
        return app;
    }
}
