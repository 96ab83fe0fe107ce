using NorviRex.App.Infrastructure;
using NorviRex.Core.Performance;

namespace NorviRex.App.Services;

/// <summary>The app's services, created once, in this order, on first use.</summary>
public static class AppServices
{
    public static AppConfig Config { get; } = AppConfig.Load();
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static ApiClient Api { get; } = new(Config.ApiBaseUrl);
    public static AuthService Auth { get; } = new(Api);
    public static LicenseService License { get; } = new(Api, Config);
    public static NewsService News { get; } = new(Api);
    public static UpdateService Updates { get; } = new(Api);
    public static ToastService Toasts { get; } = new();
    public static DialogService Dialogs { get; } = new();
    public static TweakService Tweaks { get; } = new();
    public static GameBooster Booster { get; } = new() { Options = Settings.Booster };
    public static MonitorService Monitor { get; } = new();
}
