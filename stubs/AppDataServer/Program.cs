// Stand-in for the cloud Web app the desktop talks to (its AppData API and IB bridge hub):
// a small local server that answers the routes the library's Http*Service clients call and
// hosts the /hubs/ib-bridge hub, storing everything in SQLite through the library's AppDbContext.
using System.Buffers.Text;
using System.Diagnostics;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using AppDataServer;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Data;
using LanbeVik.Shared.Services;
using Microsoft.EntityFrameworkCore;

// Builds the SQLite-backed server: at start-up it creates the schema if it is absent and seeds the
// system watch lists, then logs one line per request once the rest of the pipeline has run.
// Registration stores an unconfirmed user with a hashed password and a random 24-hour token, which
// confirm-email compares in fixed time and then clears; login answers 401 for an unknown name, a
// wrong password or an unconfirmed e-mail. The watch-list routes are plain CRUD over one table,
// and the batch routes read contract details and bars for the distinct non-blank keys requested.
// The bundle PUT deletes and re-adds a user's four row sets in one SaveChangesAsync. The bridge
// POST passes the raw body to the registry and turns a missing desktop into 404 and a timeout into
// 504.
var builder = WebApplication.CreateBuilder(args);

// Relative paths in the connection string resolve against the current directory.
var connectionString = builder.Configuration.GetConnectionString("AppData") ?? "Data Source=appdata.db";
builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(connectionString));
builder.Services.AddSingleton<BridgeRegistry>();
// Bar series and bridge answers are far larger than SignalR's 32 KB default message limit.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 64 * 1024 * 1024);

// One line per request (middleware below) instead of the framework's and EF's chatty logs.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    db.Database.EnsureCreated();
    // The seeder looks next to the web root first, then falls back to <bin>/Data/TvList.
    var webRoot = string.IsNullOrEmpty(app.Environment.WebRootPath)
        ? Path.Combine(app.Environment.ContentRootPath, "wwwroot")
        : app.Environment.WebRootPath;
    SystemWatchListSeeder.EnsureSeeded(db, SystemWatchListSeeder.ResolveTvListDirectory(webRoot),
        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("SystemWatchListSeeder"));
}

var requestLog = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Request");
app.Use(async (ctx, next) =>
{
    var sw = Stopwatch.StartNew();
    await next(ctx);
    requestLog.LogInformation("{Method} {Path} -> {Status} ({Ms} ms)",
        ctx.Request.Method, ctx.Request.Path.Value, ctx.Response.StatusCode, sw.ElapsedMilliseconds);
});

app.MapHub<IbBridgeHub>("/hubs/ib-bridge");

// ---------------------------------------------------------------- auth
var auth = app.MapGroup("api/app-data/auth");

auth.MapPost("register", async (AuthRegisterRequestDto req, AppDbContext db) =>
{
    var userName = (req.UserName ?? "").Trim();
    var email = (req.Email ?? "").Trim();
    var password = req.Password ?? "";
    if (userName.Length == 0) return Error400("Register.ErrorUsername");
    if (userName.Length < 2) return Error400("Register.ErrorUsernameShort");
    if (email.Length == 0) return Error400("Register.ErrorEmail");
    if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
        return Error400("Register.ErrorEmailInvalid");
    if (string.IsNullOrWhiteSpace(password)) return Error400("Register.ErrorPassword");
    if (password.Length < 6) return Error400("Register.ErrorPasswordShort");

    var normalizedName = userName.ToUpperInvariant();
    var normalizedEmail = email.ToUpperInvariant();
    if (await db.AppUsers.AnyAsync(u => u.NormalizedUserName == normalizedName))
        return Error400("Register.ErrorDuplicate");
    if (await db.AppUsers.AnyAsync(u => u.NormalizedEmail == normalizedEmail))
        return Error400("Register.ErrorEmailTaken");

    var user = new EfAppUser
    {
        Id = Guid.NewGuid(),
        UserName = userName,
        NormalizedUserName = normalizedName,
        Email = email,
        NormalizedEmail = normalizedEmail,
        PasswordHash = PasswordHasher.HashPassword(password),
        CreatedAtUtc = DateTime.UtcNow,
        EmailConfirmed = false,
    };
    var token = IssueToken(user);
    db.AppUsers.Add(user);
    await db.SaveChangesAsync();
    PrintConfirmationLink(user, token);
    return Results.Ok(new { userId = user.Id, email = user.Email, verificationToken = token });
});

auth.MapPost("confirm-email", async (AuthConfirmEmailRequestDto req, AppDbContext db) =>
{
    var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == req.UserId);
    if (user is null) return Error400("ConfirmEmail.UserNotFound");
    if (string.IsNullOrEmpty(user.EmailConfirmationToken) || !TokensEqual(user.EmailConfirmationToken, req.Token ?? ""))
        return Error400("ConfirmEmail.InvalidToken");
    if (user.EmailConfirmationTokenExpiresUtc is { } expires && expires < DateTime.UtcNow)
        return Error400("ConfirmEmail.Expired");

    user.EmailConfirmed = true;
    user.EmailConfirmationToken = null;
    user.EmailConfirmationTokenExpiresUtc = null;
    await db.SaveChangesAsync();
    return Results.Ok(new { });
});

auth.MapPost("login", async (AuthLoginRequestDto req, AppDbContext db) =>
{
    var user = await FindByNameOrEmailAsync(db, req.UserName);
    if (user is null || !PasswordHasher.VerifyPassword(req.Password ?? "", user.PasswordHash))
        return Results.Json(new AuthApiErrorDto { ErrorKey = "Login.ErrorInvalid" }, statusCode: 401);
    if (!user.EmailConfirmed)
        return Results.Json(new AuthApiErrorDto { ErrorKey = "Login.ErrorEmailNotVerified" }, statusCode: 401);
    return Results.Ok(new AuthLoginSuccessDto { UserName = user.UserName });
});

auth.MapPost("resend-verification", async (AuthResendVerificationRequestDto req, AppDbContext db) =>
{
    if (string.IsNullOrWhiteSpace(req.UserNameOrEmail))
        return Error400("Login.ResendVerificationNeedIdentifier");
    var user = await FindByNameOrEmailAsync(db, req.UserNameOrEmail);
    if (user is null) return Error400("Login.ResendVerificationNotFound");
    if (user.EmailConfirmed) return Error400("Login.ErrorAlreadyVerified");

    var token = IssueToken(user);
    await db.SaveChangesAsync();
    PrintConfirmationLink(user, token);
    return Results.Ok(new { });
});

// ---------------------------------------------------------------- watch lists
var watchLists = app.MapGroup("api/app-data/watchlists");

watchLists.MapGet("", async (AppDbContext db) =>
    (await db.WatchLists.AsNoTracking().OrderBy(w => w.Id).ToListAsync()).Select(ToRow).ToList());

watchLists.MapGet("{id:long}", async (long id, AppDbContext db) =>
    await db.WatchLists.AsNoTracking().FirstOrDefaultAsync(w => w.Id == id) is { } row
        ? Results.Ok(ToRow(row))
        : Results.NotFound());

watchLists.MapPost("", async (WatchListRowDto dto, AppDbContext db) =>
{
    var row = new EfWatchList();
    CopyRow(dto, row);
    db.WatchLists.Add(row);
    await db.SaveChangesAsync();
    return Results.Ok(ToRow(row));
});

watchLists.MapPut("", async (WatchListRowDto dto, AppDbContext db) =>
{
    var row = await db.WatchLists.FirstOrDefaultAsync(w => w.Id == dto.Id);
    if (row is null) return Results.NotFound();
    CopyRow(dto, row);
    await db.SaveChangesAsync();
    return Results.Ok(ToRow(row));
});

watchLists.MapDelete("{id:long}", async (long id, AppDbContext db) =>
{
    var row = await db.WatchLists.FirstOrDefaultAsync(w => w.Id == id);
    if (row is null) return Results.NotFound();
    db.WatchLists.Remove(row);
    await db.SaveChangesAsync();
    return Results.NoContent();
});

// ---------------------------------------------------------------- contract details and bars
app.MapPost("api/app-data/contract-details/batch", async (ContractDetailsBatchRequestDto? req, AppDbContext db) =>
{
    var keys = CleanKeys(req?.ContractKeys);
    if (keys.Count == 0) return new List<ContractDetailsDto>();
    return await db.StoredContractDetails.AsNoTracking()
        .Where(c => keys.Contains(c.ContractKey))
        .OrderBy(c => c.ContractKey)
        .Select(c => new ContractDetailsDto
        {
            ContractKey = c.ContractKey,
            LongName = c.LongName,
            Symbol = c.Symbol,
            SecType = c.SecType,
            Currency = c.Currency,
            Exchange = c.Exchange,
            PrimaryExch = c.PrimaryExch,
            ConId = c.ConId,
            Source = c.Source,
        })
        .ToListAsync();
});

app.MapPost("api/app-data/bars/batch", async (StoredBarsBatchRequestDto? req, AppDbContext db) =>
{
    var keys = CleanKeys(req?.ContractKeys);
    var barSize = BridgeJson.CanonicalBarSize(req?.BarSize);
    if (keys.Count == 0 || barSize.Length == 0) return new List<StoredBarDto>();
    return await db.StoredBars.AsNoTracking()
        .Where(b => b.BarSize == barSize && keys.Contains(b.ContractKey))
        .OrderBy(b => b.ContractKey).ThenBy(b => b.TimeUnix)
        .Select(b => new StoredBarDto
        {
            ContractKey = b.ContractKey,
            BarSize = b.BarSize,
            TimeUnix = b.TimeUnix,
            Open = b.Open,
            High = b.High,
            Low = b.Low,
            Close = b.Close,
            Volume = b.Volume,
            Wap = b.Wap,
            Count = b.Count,
        })
        .ToListAsync();
});

// ---------------------------------------------------------------- per-user bundle
app.MapGet("api/app-data/user/{userId}/bundle", async (string userId, AppDbContext db) => new UserDataBundleDto
{
    Trades = await db.StoredTradeHistories.AsNoTracking().Where(t => t.UserId == userId).OrderBy(t => t.Id)
        .Select(t => new StoredTradeHistoryItemDto
        {
            TimestampUtc = DateTime.SpecifyKind(t.TimestampUtc, DateTimeKind.Utc),
            Type = t.Type,
            Symbol = t.Symbol,
            Price = t.Price,
            Quantity = t.Quantity,
            Source = t.Source,
            Currency = t.Currency,
        }).ToListAsync(),
    Positions = await db.StoredPositions.AsNoTracking().Where(p => p.UserId == userId).OrderBy(p => p.Id)
        .Select(p => new StoredPositionItemDto
        {
            Account = p.Account,
            Symbol = p.Symbol,
            SecType = p.SecType,
            Currency = p.Currency,
            Exchange = p.Exchange,
            PrimaryExch = p.PrimaryExch,
            ConId = p.ConId,
            QtySum = p.QtySum,
            Source = p.Source,
        }).ToListAsync(),
    Summaries = await db.StoredAccountSummaries.AsNoTracking().Where(s => s.UserId == userId).OrderBy(s => s.Id)
        .Select(s => new StoredAccountSummaryItemDto { Account = s.Account, Tag = s.Tag, Currency = s.Currency, Value = s.Value })
        .ToListAsync(),
    SymbolInitAmounts = await db.StoredSymbolInitAmounts.AsNoTracking().Where(s => s.UserId == userId).OrderBy(s => s.Id)
        .Select(s => new StoredSymbolInitAmountItemDto { SymbolKey = s.SymbolKey, InitAmountUsd = s.InitAmountUsd })
        .ToListAsync(),
});

app.MapPut("api/app-data/user/{userId}/bundle", async (string userId, UserDataBundleDto? bundle, AppDbContext db) =>
{
    if (bundle is null) return Results.BadRequest();
    var now = DateTime.UtcNow;

    db.StoredTradeHistories.RemoveRange(db.StoredTradeHistories.Where(t => t.UserId == userId));
    db.StoredPositions.RemoveRange(db.StoredPositions.Where(p => p.UserId == userId));
    db.StoredAccountSummaries.RemoveRange(db.StoredAccountSummaries.Where(s => s.UserId == userId));
    db.StoredSymbolInitAmounts.RemoveRange(db.StoredSymbolInitAmounts.Where(s => s.UserId == userId));

    db.StoredTradeHistories.AddRange((bundle.Trades ?? []).Select(t => new EfTradeHistory
    {
        UserId = userId,
        TimestampUtc = t.TimestampUtc.Kind == DateTimeKind.Local ? t.TimestampUtc.ToUniversalTime() : t.TimestampUtc,
        Type = t.Type,
        Symbol = t.Symbol ?? "",
        Price = t.Price,
        Quantity = t.Quantity,
        Source = t.Source,
        Currency = t.Currency ?? "",
    }));
    db.StoredPositions.AddRange((bundle.Positions ?? []).Select(p => new EfPosition
    {
        UserId = userId,
        Account = p.Account,
        Symbol = p.Symbol ?? "",
        SecType = p.SecType,
        Currency = p.Currency,
        Exchange = p.Exchange,
        PrimaryExch = p.PrimaryExch,
        ConId = p.ConId,
        QtySum = p.QtySum,
        Source = p.Source,
        UpdatedAtUtc = now,
    }));
    // The two sets below have unique indexes per user; a repeated key in the body keeps its last value.
    db.StoredAccountSummaries.AddRange((bundle.Summaries ?? [])
        .GroupBy(s => (s.Account ?? "", s.Tag ?? "", s.Currency ?? "")).Select(g => g.Last())
        .Select(s => new EfAccountSummary
        {
            UserId = userId,
            Account = s.Account ?? "",
            Tag = s.Tag ?? "",
            Currency = s.Currency ?? "",
            Value = s.Value,
            UpdatedAtUtc = now,
        }));
    db.StoredSymbolInitAmounts.AddRange((bundle.SymbolInitAmounts ?? [])
        .GroupBy(s => s.SymbolKey ?? "").Select(g => g.Last())
        .Select(s => new EfSymbolInitAmount { UserId = userId, SymbolKey = s.SymbolKey ?? "", InitAmountUsd = s.InitAmountUsd }));

    await db.SaveChangesAsync();
    return Results.NoContent();
});

// ---------------------------------------------------------------- the cloud Web's side of the IB bridge
app.MapPost("api/app-data/bridge/{user}/{operation}", async (string user, string operation, HttpRequest request,
    BridgeRegistry registry, IConfiguration config, CancellationToken ct) =>
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var payloadJson = await reader.ReadToEndAsync(ct);
    var timeout = TimeSpan.FromSeconds(config.GetValue("BridgeTimeoutSeconds", 150));

    var outcome = await registry.SendAsync(user.Trim(), operation, payloadJson, timeout, ct);
    return outcome switch
    {
        { NoDesktop: true } => Results.NotFound(),
        { TimedOut: true } => Results.StatusCode(StatusCodes.Status504GatewayTimeout),
        _ => Results.Content(outcome.ResultJson ?? "null", "application/json"),
    };
});

app.Run();

// ---------------------------------------------------------------- helpers
static IResult Error400(string errorKey) => Results.BadRequest(new AuthApiErrorDto { ErrorKey = errorKey });

static async Task<EfAppUser?> FindByNameOrEmailAsync(AppDbContext db, string? nameOrEmail)
{
    var normalized = (nameOrEmail ?? "").Trim().ToUpperInvariant();
    if (normalized.Length == 0) return null;
    return await db.AppUsers.FirstOrDefaultAsync(u => u.NormalizedUserName == normalized)
        ?? await db.AppUsers.FirstOrDefaultAsync(u => u.NormalizedEmail == normalized);
}

static string IssueToken(EfAppUser user)
{
    var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    user.EmailConfirmationToken = token;
    user.EmailConfirmationTokenExpiresUtc = DateTime.UtcNow.AddHours(24);
    return token;
}

static bool TokensEqual(string stored, string given) =>
    CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(given));

// No mail leaves this machine: the link the cloud Web would e-mail is printed instead.
static void PrintConfirmationLink(EfAppUser user, string token) =>
    Console.WriteLine($"Confirmation link for {user.UserName}: /confirm-email?userId={user.Id}&token={Uri.EscapeDataString(token)}");

static List<string> CleanKeys(IEnumerable<string>? keys) =>
    (keys ?? []).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();

static WatchListRowDto ToRow(EfWatchList w) => new()
{
    Id = w.Id,
    ListName = w.ListName,
    SectionName = w.SectionName,
    Symbol = w.Symbol,
    SecType = w.SecType,
    Currency = w.Currency,
    Exchange = w.Exchange,
    PrimaryExch = w.PrimaryExch,
    ConId = w.ConId,
};

static void CopyRow(WatchListRowDto dto, EfWatchList w)
{
    w.ListName = dto.ListName ?? "";
    w.SectionName = dto.SectionName ?? "";
    w.Symbol = dto.Symbol ?? "";
    w.SecType = dto.SecType;
    w.Currency = dto.Currency;
    w.Exchange = dto.Exchange;
    w.PrimaryExch = dto.PrimaryExch;
    w.ConId = dto.ConId;
}
