/*
 * Starts the WPF player. Crash handlers are registered first. Then the video library is
 * initialised, and the main window is built, placed from appsettings.json beside the executable,
 * and shown. InstallRoot is the shared base folder, which CrashReport also uses for its crash
 * folder.
 */
using System.IO;
using System.Text.Json;

namespace Signage_Player_WPF;

public partial class App : System.Windows.Application
{
    /// <summary>exe の実在フォルダ（self-contained・フォルダ内移動対応）</summary>
    public static string InstallRoot { get; } = Path.GetFullPath(
        Path.GetDirectoryName(Environment.ProcessPath
            ?? AppDomain.CurrentDomain.BaseDirectory) ?? ".");

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // クラッシュ原因をファイル保存
        System.AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            CrashReport.Write("AppDomain", ev.ExceptionObject as Exception, ev.IsTerminating);
        DispatcherUnhandledException += (_, ev) =>
        {
            CrashReport.Write("Dispatcher", ev.Exception, true);
            // ev.Handled=false のままにして従来どおり終了挙動を維持
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            CrashReport.Write("Task", ev.Exception, false);
            // Marks the exception as observed after recording it, so the runtime treats it as
            // handled.
            ev.SetObserved();
        };
        // Runs after the crash handlers and before MainWindow is constructed, so a failure here is
        // still recorded.
        LibVLCSharp.Shared.Core.Initialize();
        base.OnStartup(e);
        var win = new MainWindow();

        // appsettings.json からウィンドウ位置・サイズを取得
        // 未設定時はデフォルト（X=0, Y=0, W=1920, H=1080）
        try
        {
            var appsettingsPath = System.IO.Path.Combine(InstallRoot, "appsettings.json");
            if (System.IO.File.Exists(appsettingsPath))
            {
                // Load returns null when the file is blank or unreadable and there is no usable
                // .bak copy; the window then keeps the size and position it was constructed with.
                var result = AppSettingsModel.Load(appsettingsPath);
                if (result is not null)
                {
                    win.Left = result.ScreenX;
                    win.Top = result.ScreenY;
                    win.Width = result.ScreenWidth;
                    win.Height = result.ScreenHeight;
                }
            }
        }
        catch { /* 失敗時はデフォルト位置で起動 */ }

        // Assigned before Show so that Application.MainWindow refers to this window when it opens.
        MainWindow = win;
        win.Show();
    }
}
