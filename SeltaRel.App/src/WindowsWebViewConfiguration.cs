namespace SeltaRel.App;

/// <summary>
/// Process settings the WebView2 runtime reads once, when BlazorWebView creates its environment,
/// so they are set before the first WebView starts. What the process already has (set by the user,
/// for diagnosis) is kept.
/// </summary>
public static class WindowsWebViewConfiguration
{
    private const string BrowserArgumentsVariable = "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS";
    private const string UserDataFolderVariable = "WEBVIEW2_USER_DATA_FOLDER";

    public static void ApplyToProcess()
    {
        // The player starts a title, the next episode and a zapped channel with sound and without
        // a fresh click, which the default autoplay policy blocks. Other arguments are kept.
        var arguments = Environment.GetEnvironmentVariable(BrowserArgumentsVariable);
        if (arguments is null || !arguments.Contains("--autoplay-policy", StringComparison.OrdinalIgnoreCase))
        {
            Environment.SetEnvironmentVariable(
                BrowserArgumentsVariable, $"{arguments} --autoplay-policy=no-user-gesture-required".Trim());
        }
        // Unpackaged, WebView2 keeps its profile beside the exe ("<exe>.WebView2"), which fails
        // when the portable folder is read-only; the app data folder is the user's own.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UserDataFolderVariable)))
        {
            Environment.SetEnvironmentVariable(
                UserDataFolderVariable, Path.Combine(FileSystem.Current.AppDataDirectory, "WebView2"));
        }
    }
}
