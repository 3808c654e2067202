/*
 * Starts the WinUI host: after InitializeComponent it attaches crash reporting, records each
 * unhandled WinUI exception with a source label, and builds the MAUI app from MauiProgram.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;

using SeltaRel.App.Services;

namespace SeltaRel.App.WinUI;

/// <summary>
/// WinUI 平台的应用类型，负责创建 MAUI 应用并挂接崩溃上报。
/// </summary>
public partial class App : Microsoft.Maui.MauiWinUIApplication
{
	public App()
	{
		InitializeComponent();
		AppCrashReporting.Attach();
		UnhandledException += (_, args) => AppCrashReporting.Record(args.Exception, "WinUI.UnhandledException");
	}

	protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
