/*
 * Lets only one copy of the app run per Windows session, using a named mutex taken at startup and
 * released on exit. It can show a startup splash and saves the main window when the Windows
 * session ends. It also handles unhandled UI-thread exceptions: file-access errors only show a
 * warning, while any other error attempts recovery and shuts the app down with exit code 1.
 */
namespace ValvoLor;

public partial class App : System.Windows.Application
{
    private System.Threading.Mutex? _sessionMutex;
    private bool _ownsMutex;

    private static StartupSplash? _splash;

    /// <summary>Закрывает сплэш, если он открыт, и ждёт его закрытия не дольше 1,6 секунды.</summary>
    public static void DismissSplash()
    {
        // The exchange hands the splash to exactly one caller, so the startup path and the error
        // handler cannot both close it.
        StartupSplash? splash = System.Threading.Interlocked.Exchange(ref _splash, null);
        if (splash == null) return;
        splash.Close();
        splash.WaitClosed(TimeSpan.FromSeconds(1.6));
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The mutex is released only if it was acquired; releasing one that is not owned would
        // throw.
        if (_ownsMutex) _sessionMutex?.ReleaseMutex();
        _sessionMutex?.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Второй экземпляр не запускается: сессионный мьютекс проверяется до создания главного окна.
        _sessionMutex = new System.Threading.Mutex(false, "Local\\ValvoLor.Desktop.Session");
        // A zero timeout makes the check non-blocking. An abandoned mutex, left by a process that
        // ended without releasing it, still counts as acquired.
        try { _ownsMutex = _sessionMutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { _ownsMutex = true; }
        if (!_ownsMutex)
        {
            System.Windows.MessageBox.Show("ValvoLor уже запущен. Откройте проект в существующем окне.", "ValvoLor");
            Shutdown();
            return;
        }
        // Сплэш отключается ключом --nosplash или в настройках.
        if (!e.Args.Any(a => a.Equals("--nosplash", StringComparison.OrdinalIgnoreCase)) && UserSettings.Load().ShowSplash)
        {
            // A splash that fails to start is only logged, and startup continues without it.
            try { _splash = StartupSplash.Start("2.4.1 Brownie"); }
            catch (Exception error) { Diagnostics.Log(error); }
        }
        SessionEnding += (_, _) =>
        {
            (MainWindow as MainWindow)?.SaveBeforeSuspend("session");
        };
        DispatcherUnhandledException += (_, error) =>
        {
            Diagnostics.Log(error.Exception);
            // Ошибки доступа к файлам не закрывают приложение: только предупреждение.
            if (error.Exception is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                System.Windows.MessageBox.Show("Операция не выполнена. Проверьте доступ к файлу и повторите попытку.\n\n" + error.Exception.Message, "ValvoLor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                error.Handled = true;
                return;
            }
            // The splash is closed before the error message box is shown.
            DismissSplash();
            if (MainWindow is MainWindow window)
            {
                // Fatal shutdown is started before emergency recovery runs, and both run before
                // the message box and Shutdown(1).
                window.BeginFatalShutdown();
                window.EmergencyRecovery();
            }
            System.Windows.MessageBox.Show("Возникла ошибка. ValvoLor записал её в журнал и попытался сохранить последнее состояние для восстановления.\n\n" + error.Exception.Message, "ValvoLor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            error.Handled = true;
            Shutdown(1);
        };
        base.OnStartup(e);
    }
}
