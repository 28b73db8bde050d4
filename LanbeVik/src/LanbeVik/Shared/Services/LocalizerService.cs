/*
 * Looks up UI text by key and returns it in English or Traditional Chinese. The language is read
 * from the settings service on every lookup and is not stored here. All text lives in one static
 * table that maps each key to an (English, Traditional Chinese) pair, and every instance shares
 * it. A key that is not in the table comes back unchanged, so a missing entry shows on screen as
 * its raw key. The second overload passes the looked-up text to string.Format for entries that
 * contain {0}-style placeholders.
 */
using LanbeVik.Shared.Services;

namespace LanbeVik.Shared.Services;

/// <summary>
/// Stateless apart from the injected settings service, so all output depends on the key, the
/// current language value and the shared static table.
/// </summary>
public class LocalizerService
{
    /// <summary>
    /// This is the only source of the language choice. The service itself never caches or changes
    /// it.
    /// </summary>
    private readonly AppSettingsService _settings;

    /// <summary>
    /// The settings service is kept as given, and nothing is read from it until the first lookup.
    /// </summary>
    public LocalizerService(AppSettingsService settings)
    {
        LogTool.LogMethodEntry();
        _settings = settings;
    }

    /// <summary>
    /// Reads through to the settings object each time it is accessed, so a later lookup sees
    /// whatever language the settings hold at that moment.
    /// </summary>
    public AppSettings.LanguageMode CurrentLanguage => _settings.Current.Language;

    /// <summary>
    /// Keys match case-sensitively because the dictionary uses the default string comparer. For
    /// example, "nav.login" misses and is returned as "nav.login". A null key makes TryGetValue
    /// throw ArgumentNullException rather than fall through to the return-the-key path.
    /// </summary>
    public string GetString(string key)
    {
        if (!Resources.TryGetValue(key, out var t))
            return key;
        // Only English selects the first element of the pair. Every other LanguageMode value falls
        // to the Traditional Chinese text.
        return CurrentLanguage == AppSettings.LanguageMode.English ? t.En : t.ZhHant;
    }

    /// <summary>
    /// Formats the looked-up text with the arguments. For example, "WatchList.WatchListSection"
    /// with "Tech" in English gives "Watch List — Tech". When the key is missing, the key itself
    /// becomes the format string. A call with exactly one string argument binds to the non-params
    /// overload above instead.
    /// </summary>
    public string GetString(string key, params object[] args)
    {
        var fmt = GetString(key);
        // An empty argument array skips formatting, so any braces in the text stay literal. With
        // arguments, a placeholder index beyond the supplied count makes string.Format throw
        // FormatException.
        return args.Length == 0 ? fmt : string.Format(fmt, args);
    }

    private static readonly Dictionary<string, (string En, string ZhHant)> Resources = new()
    {
        ["Common.Connected"] = ("Connected", "已連線"),
        ["Common.NotConnected"] = ("Not connected", "未連線"),
        ["Common.About"] = ("About", "關於"),
        ["Common.Logout"] = ("Logout", "登出"),

        ["Nav.Login"] = ("Login", "登入"),
        ["Nav.Register"] = ("Register", "註冊"),
        ["Nav.WatchList"] = ("Watch List", "觀察清單"),
        ["Nav.Chart"] = ("Chart", "圖表"),
        ["Nav.Explore"] = ("Explore", "探索"),
        ["Nav.Orders"] = ("Orders", "委託"),
        ["Nav.Account"] = ("Account", "帳戶"),
        ["Nav.Settings"] = ("Settings", "設定"),
        ["Nav.BackendWatchLists"] = ("Watch lists (admin)", "系統觀察清單（後台）"),
        ["Backend.WatchLists.Title"] = ("System watch list (WatchLists)", "系統觀察清單（WatchLists）"),
        ["Backend.WatchLists.Description"] = (
            "CRUD for the WatchLists table. Changes apply to the in-memory list after save.",
            "維護資料庫 WatchLists 資料表；儲存後會同步更新目前記憶體中的觀察清單。"),
        ["Backend.WatchLists.LoginRequired"] = ("Please sign in to use this page.", "請先登入後再使用此頁面。"),
        ["Backend.WatchLists.DbRequired"] = (
            "Database is not configured (e.g. MAUI build without EF). Use the Web app with MySQL connection string.",
            "未註冊資料庫（例如未設定 EF 的 MAUI）。請使用已設定 MySQL 連線字串的 Web 版。"),
        ["Backend.WatchLists.FilterListName"] = ("Filter list name", "篩選清單名稱"),
        ["Backend.WatchLists.FilterSymbol"] = ("Filter symbol", "篩選代號"),
        ["Backend.WatchLists.Refresh"] = ("Reload", "重新載入"),
        ["Backend.WatchLists.AddNew"] = ("Add row", "新增一筆"),
        ["Backend.WatchLists.ColListName"] = ("List name", "清單名稱"),
        ["Backend.WatchLists.ColSection"] = ("Section", "區段"),
        ["Backend.WatchLists.ColSymbol"] = ("Symbol", "代號"),
        ["Backend.WatchLists.Create"] = ("Add", "新增"),
        ["Backend.WatchLists.Edit"] = ("Edit", "編輯"),
        ["Backend.WatchLists.Delete"] = ("Delete", "刪除"),
        ["Backend.WatchLists.Save"] = ("Save", "儲存"),
        ["Backend.WatchLists.Cancel"] = ("Cancel", "取消"),
        ["Backend.WatchLists.NoRows"] = ("No rows (or filter excluded all).", "沒有資料（或篩選後無結果）。"),
        ["Backend.WatchLists.ConfirmDelete"] = ("Delete this row?", "確定要刪除此筆資料嗎？"),
        ["Backend.WatchLists.MsgCreated"] = ("Row added.", "已新增。"),
        ["Backend.WatchLists.MsgUpdated"] = ("Row updated.", "已更新。"),
        ["Backend.WatchLists.MsgDeleted"] = ("Row deleted.", "已刪除。"),
        ["Backend.WatchLists.MsgNotFound"] = ("Row not found (maybe changed elsewhere).", "找不到資料（可能已被他人變更）。"),
        ["Nav.DownloadHistory"] = ("Download History", "下載歷史"),
        ["Nav.UserScript"] = ("User Script", "使用者腳本"),

        ["WatchList.Title"] = ("Watch List", "觀察清單"),
        ["WatchList.CashList"] = ("Cash List", "現金清單"),
        ["WatchList.WatchList"] = ("Watch List", "觀察清單"),
        ["WatchList.PositionList"] = ("Position List", "部位清單"),
        ["WatchList.SymbolList"] = ("Symbol List", "標的清單"),
        ["WatchList.SectionTotal"] = ("Section total", "本區塊總計"),
        ["WatchList.TotalAmount"] = ("Total position (USD)", "總部位金額"),
        ["WatchList.Profit"] = ("P&L", "盈虧"),
        ["WatchList.CashListSection"] = ("Cash List", "Cash List"),
        ["WatchList.WatchListSection"] = ("Watch List — {0}", "觀察清單 — {0}"),
        ["WatchList.PositionListSection"] = ("Position List — {0}", "部位清單 — {0}"),

        ["Login.Title"] = ("LanbeVik Login", "LanbeVik 登入"),
        ["Login.Username"] = ("Username", "帳號"),
        ["Login.Password"] = ("Password", "密碼"),
        ["Login.Button"] = ("Login", "登入"),
        ["Login.LoggingIn"] = ("Logging in…", "登入中…"),
        ["Login.ErrorUsername"] = ("Please enter username.", "請輸入帳號。"),
        ["Login.ErrorPassword"] = ("Please enter password.", "請輸入密碼。"),
        ["Login.ErrorInvalid"] = ("Invalid username or password.", "帳號或密碼錯誤。"),
        ["Login.ErrorEmailNotVerified"] = ("Please verify your email before signing in.", "請先完成電子郵件驗證再登入。"),
        ["Login.ErrorAlreadyVerified"] = ("This account is already verified. Try signing in.", "此帳號已完成驗證，請直接登入。"),
        ["Login.UsernameOrEmail"] = ("Username or email", "帳號或電子郵件"),
        ["Login.ResendVerification"] = ("Resend verification email", "重寄驗證信"),
        ["Login.ResendVerificationHint"] = ("Use the field above, then click (no password required).", "請於上方輸入帳號或電子郵件後按此（不需密碼）。"),
        ["Login.ResendVerificationSending"] = ("Sending…", "寄送中…"),
        ["Login.ResendVerificationSent"] = ("Verification email sent. Please check your inbox.", "驗證信已寄出，請至信箱查收。"),
        ["Login.ResendVerificationEmailSkipped"] = (
            "Verification token was updated, but email could not be sent (check SMTP settings).",
            "已更新驗證權杖，但無法寄信（請檢查 SMTP 設定）。"),
        ["Login.ResendVerificationNeedIdentifier"] = ("Please enter your username or email.", "請輸入帳號或電子郵件。"),
        ["Login.ResendVerificationNotFound"] = ("No matching unverified account was found.", "找不到符合的未驗證帳號。"),
        ["Login.ResendVerificationGoogleOnly"] = ("This account uses Google sign-in. Please use Google to log in.", "此帳號使用 Google 登入，請改用 Google 登入。"),
        ["Login.ResendVerificationNoEmail"] = ("This account has no email on file. Contact support.", "此帳號無電子郵件紀錄，請洽管理員。"),
        ["Login.ResendVerificationNotAvailable"] = ("Resend is not available in this app.", "此應用程式不支援重寄驗證信。"),
        ["Login.ErrorGoogleEmail"] = ("Google did not return an email. Please allow email scope.", "Google 未回傳電子郵件，請允許取得 email 權限。"),
        ["Login.Google"] = ("Sign in with Google", "使用 Google 登入"),
        ["Login.NoAccount"] = ("No account?", "還沒有帳號？"),
        ["Login.GoRegister"] = ("Register", "前往註冊"),
        ["Login.HasAccount"] = ("Already have an account?", "已有帳號？"),
        ["Login.GoLogin"] = ("Login", "前往登入"),

        ["Register.Title"] = ("Create account", "建立帳號"),
        ["Register.Email"] = ("Email", "電子郵件"),
        ["Register.ConfirmPassword"] = ("Confirm password", "確認密碼"),
        ["Register.Button"] = ("Register", "註冊"),
        ["Register.Submitting"] = ("Submitting…", "送出中…"),
        ["Register.ErrorUsername"] = ("Please enter a username.", "請輸入帳號。"),
        ["Register.ErrorUsernameShort"] = ("Username must be at least 2 characters.", "帳號至少 2 個字元。"),
        ["Register.ErrorEmail"] = ("Please enter email.", "請輸入電子郵件。"),
        ["Register.ErrorEmailInvalid"] = ("Invalid email format.", "電子郵件格式不正確。"),
        ["Register.ErrorPassword"] = ("Please enter password.", "請輸入密碼。"),
        ["Register.ErrorPasswordShort"] = ("Password must be at least 6 characters.", "密碼至少 6 個字元。"),
        ["Register.ErrorConfirm"] = ("Passwords do not match.", "兩次密碼不一致。"),
        ["Register.ErrorDuplicate"] = ("This username is already taken.", "此帳號已被使用。"),
        ["Register.ErrorEmailTaken"] = ("This email is already registered.", "此電子郵件已註冊。"),
        ["Register.NotAvailable"] = ("Registration is not available in this app.", "此應用程式不支援註冊。"),
        ["Register.CheckEmail"] = (
            "Registration successful. We sent a verification link to your email.",
            "註冊成功，已寄出驗證信，請至信箱點選連結完成驗證。"),
        ["Register.ContinueToSite"] = ("Continue to site", "進入網站"),
        ["Register.ContinueToLogin"] = ("Go to login", "前往登入"),

        ["ConfirmEmail.Title"] = ("Email verification", "電子郵件驗證"),
        ["ConfirmEmail.Working"] = ("Verifying…", "驗證中…"),
        ["ConfirmEmail.Success"] = ("Your email has been verified.", "電子郵件已驗證。"),
        ["ConfirmEmail.InvalidLink"] = ("Invalid or incomplete verification link.", "驗證連結不完整或無效。"),
        ["ConfirmEmail.InvalidToken"] = ("Invalid or expired verification link.", "驗證連結無效或已過期。"),
        ["ConfirmEmail.Expired"] = ("This verification link has expired. Please register again or contact support.", "驗證連結已過期，請重新註冊或洽管理員。"),
        ["ConfirmEmail.UserNotFound"] = ("User not found.", "找不到使用者。"),
        ["ConfirmEmail.Failed"] = ("Verification failed.", "驗證失敗。"),
        ["ConfirmEmail.NotAvailable"] = ("Email verification is not available in this app.", "此應用程式不支援電子郵件驗證。"),

        ["Settings.Title"] = ("Settings", "設定"),
        ["Settings.Appearance"] = ("Appearance", "外觀"),
        ["Settings.ThemeDescription"] = ("Theme (default: Dark).", "設定介面主題樣式（預設為 Dark Mode）。"),
        ["Settings.DarkMode"] = ("Dark Mode", "Dark Mode"),
        ["Settings.LightMode"] = ("Light Mode", "Light Mode"),
        ["Settings.Language"] = ("Language", "語言"),
        ["Settings.LanguageDescription"] = ("UI language.", "介面顯示語言。"),
        ["Settings.English"] = ("English", "English"),
        ["Settings.TraditionalChinese"] = ("Traditional Chinese", "繁體中文"),
        ["Settings.Saved"] = ("Settings saved.", "已儲存並套用設定。"),
        ["Settings.SaveButton"] = ("Save", "儲存設定"),
        ["Settings.Saving"] = ("Saving…", "儲存中…"),
    };
}
