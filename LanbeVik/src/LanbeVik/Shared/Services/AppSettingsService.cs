/*
 * Holds the user's preferences, including theme, language, broker paths, tokens and
 * order-placement switches, and stores them as one object under a single browser local-storage
 * key. Every load and save also copies the trading-related fields into the static Config.
 * LoadAsync falls back to defaults when nothing is stored or reading fails. SaveAsync replaces
 * Current, pushes it to Config, raises the theme and language events only for values that differ
 * from the previous Current, and then writes to storage. Config reflects these settings only after
 * one of the two methods has run.
 */
using Blazored.LocalStorage;

namespace LanbeVik.Shared.Services {
    public class AppSettings {
        public enum ThemeMode { Dark, Light }
        public enum LanguageMode { English, TraditionalChinese }
        public ThemeMode Theme { get; set; } = ThemeMode.Dark;
        public LanguageMode Language { get; set; } = LanguageMode.TraditionalChinese;
        public string IbGatewayPath { get; set; } = "";
        /// <summary>IBKR (Interactive Brokers) login username — separate from the GW web account.</summary>
        public string IbkrUsername { get; set; } = "";
        /// <summary>Yuanta login username.</summary>
        public string YtUsername { get; set; } = "";
        public string FlexToken { get; set; } = "";
        public string FlexQueryId { get; set; } = "";
        /// <summary>Automatically submits suggested orders when enabled. Default: off (safety).</summary>
        public bool AutoTradeEnabled { get; set; }
        /// <summary>Controls whether any automated or IB-driven order placement is permitted. null = allowed.</summary>
        public bool? AllowOrderPlace { get; set; }
    }

    public class AppSettingsService {
        /// <summary>
        /// The whole AppSettings object is serialized under this one key, so changing it leaves
        /// earlier saved settings unread and LoadAsync returns defaults.
        /// </summary>
        private const string StorageKey = "gw_app_settings";

        private readonly ILocalStorageService _localStorage;

        public event Action<AppSettings.ThemeMode>? ThemeChanged;
        public event Action<AppSettings.LanguageMode>? LanguageChanged;

        public AppSettings Current { get; private set; } = new();

        public AppSettingsService(ILocalStorageService localStorage) {
            LogTool.LogMethodEntry();
            _localStorage = localStorage;
        }

        public async Task<AppSettings> LoadAsync() {
            LogTool.LogMethodEntry();
            try {
                AppSettings? stored = await _localStorage.GetItemAsync<AppSettings>(StorageKey);
                Current = stored ?? new AppSettings();
            } catch {
                Current = new AppSettings();
            }
            ApplyToRuntimeConfig(Current);
            return Current;
        }

        public async Task SaveAsync(AppSettings settings) {
            LogTool.LogMethodEntry();
            // The old values are captured before Current is replaced, because the change events
            // are decided by comparing against them.
            AppSettings.ThemeMode oldTheme = Current.Theme;
            AppSettings.LanguageMode oldLanguage = Current.Language;
            Current = settings ?? new AppSettings();
            ApplyToRuntimeConfig(Current);
            // The events fire before the storage write. If SetItemAsync throws, handlers have
            // already seen the new values and Current and Config are already updated.
            if (oldTheme != Current.Theme) ThemeChanged?.Invoke(Current.Theme);
            if (oldLanguage != Current.Language) LanguageChanged?.Invoke(Current.Language);
            await _localStorage.SetItemAsync(StorageKey, Current);
        }

        private static void ApplyToRuntimeConfig(AppSettings s) {
            LogTool.LogMethodEntry();
            // A blank path keeps whatever Config.IbGatewayPath already holds instead of clearing
            // it. The token and query id are trimmed, and null becomes "".
            Config.IbGatewayPath = string.IsNullOrWhiteSpace(s.IbGatewayPath) ? Config.IbGatewayPath : s.IbGatewayPath.Trim();
            Config.FlexToken = s.FlexToken?.Trim() ?? "";
            Config.FlexQueryId = s.FlexQueryId?.Trim() ?? "";
            Config.AutoTradeEnabled = s.AutoTradeEnabled;
            Config.AllowOrderPlace = s.AllowOrderPlace ?? true;
        }
    }
}
