using System.Threading.Tasks;
using System.Windows;
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;

namespace WindowsMaintenanceTool;

public partial class App : Application
{
    private SplashWindow? _splash;
    private Task _splashIntro = Task.CompletedTask;

    private void TryShowSplash()
    {
        try
        {
            // Respeita o mesmo gesto do Windows que desliga transições:
            // se o usuário pediu "reduzir animações", pula a apresentação.
            if (!SystemParameters.ClientAreaAnimation)
                return;

            var splash = new SplashWindow();
            splash.Show();
            _splash = splash;
            // Not awaited here, so settings loading and the activation check run while the intro
            // plays.
            _splashIntro = splash.PlayIntroAsync();
        }
        catch
        {
            // Apresentação visual nunca pode impedir o app de iniciar.
            _splashIntro = Task.CompletedTask;
            DiscardSplash();
        }
    }

    private async Task WaitForSplashIntroAsync()
    {
        try { await _splashIntro; }
        catch { /* intro falha nunca trava o startup */ }
    }

    /// <summary>Desvanece e fecha a apresentação.</summary>
    private async Task CloseSplashAsync()
    {
        var splash = _splash;
        // Clears the field before awaiting so a second call finds null and does not close the
        // window twice.
        _splash = null;
        if (splash is null) return;
        try { await splash.FadeOutAsync(); } catch { /* fecha de qualquer jeito */ }
        try { splash.Close(); } catch { }
    }

    /// <summary>Fecha a apresentação sem transição (quando já não dá para continuar).</summary>
    private void DiscardSplash()
    {
        var splash = _splash;
        _splash = null;
        try { splash?.Close(); } catch { }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Não fecha a aplicação enquanto os diálogos anteriores ainda não viraram a janela principal.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        TryShowSplash();

        var settings = SettingsService.Load();
        ThemeService.ApplyStartupTheme(settings.Theme);
        AccentColorService.ApplyStartupAccent(settings.AccentColor);
        base.OnStartup(e);

        LocalizationService.Instance.SetLanguage(settings.Language);

        // Verifica a ativação antes de abrir a janela principal.
        var revalidation = await ActivationService.EnsureActivatedAsync();
        // Only these two outcomes skip the dialog. Every other result, including unknown ones,
        // leads to activation.
        var activated = revalidation is ActivationService.RevalidationOutcome.RevalidatedOk
            or ActivationService.RevalidationOutcome.OfflineGraceAllowed;

        // Waits for the intro before fading or replacing the splash so the intro is not cut short.
        await WaitForSplashIntroAsync();

        if (!activated)
        {
            await CloseSplashAsync();

            var errorText = revalidation switch
            {
                ActivationService.RevalidationOutcome.Disabled => LocalizationService.Instance["ActivationErrorDisabled"],
                ActivationService.RevalidationOutcome.Blocked => LocalizationService.Instance["ActivationErrorBlocked"],
                ActivationService.RevalidationOutcome.NotFoundOnServer => LocalizationService.Instance["ActivationErrorNotFound"],
                ActivationService.RevalidationOutcome.HardwareMismatch => LocalizationService.Instance["ActivationErrorHardwareMismatch"],
                ActivationService.RevalidationOutcome.RequiresOnlineValidation => LocalizationService.Instance["ActivationErrorOfflineGraceExpired"],
                _ => default(string)
            };
            var window = new ActivationWindow(errorText);
            var accepted = window.ShowDialog() == true && window.ActivationSucceeded;

            if (!accepted)
            {
                // ShutdownMode is still OnExplicitShutdown here, so closing the dialog alone would
                // leave the process running without a window.
                Shutdown();
                return;
            }
        }

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        // Agora que a janela principal foi criada, o comportamento padrão pode voltar.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        await CloseSplashAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }
}
