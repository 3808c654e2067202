// Stand-in for the sync/account server: entry point. Usage:
//   dotnet run --project stubs/SyncServer [--urls http://127.0.0.1:5180] [--data path/to/data.json]
using SyncServer;

WebApplication app;
try
{
    app = SyncServerApp.Build(args);
}
catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException)
{
    Console.Error.WriteLine("No se pudo leer el archivo de datos: " + exception.Message);
    return 1;
}
await app.RunAsync();
return 0;
