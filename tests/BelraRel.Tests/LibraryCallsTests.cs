/*
 * Calls library pieces directly rather than through screens. These are the watch-list seeder and
 * MyModel.InitializeData, run against an in-memory SQLite database and text list files, plus the
 * statement parser, script evaluation, the confirmation mailer, password hashing and the gateway
 * port probe. The mailer talks to an in-process SMTP peer that offers STARTTLS only when given a
 * certificate, and its self-signed certificate is trusted only for the duration of the test. Each
 * test instance writes to its own temp directory, which Dispose deletes.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelraRel.Protocols;
using LanbeVik.Shared.Data;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Options;
using LanbeVik.Shared.Services;
using LanbeVik.Shared.Services.Ib;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace BelraRel.Tests;

/// <summary>The library calls that no screen makes.</summary>
[Collection(AppCollection.Name)]
public class LibraryCallsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tvlist").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static AppDbContext NewDatabase()
    {
        // An in-memory SQLite database lives only while its connection is open, so the connection
        // is opened here and handed to the context, keeping the schema from EnsureCreated alive.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return db;
    }

    [Fact]
    public void Seeder_FillsAnEmptyTableFromTvList_AndLeavesAFilledOneAlone()
    {
        // Comma-separated exchange:symbol entries; "###Name" opens a section, a bare "###" closes
        // it, and the file name becomes the list name.
        File.WriteAllText(Path.Combine(_dir, "Tech.txt"), "###Chips,NASDAQ:nvda,NYSE:TSM,###,TSE:7203");
        using var db = NewDatabase();

        SystemWatchListSeeder.EnsureSeeded(db, _dir, NullLogger.Instance);

        var rows = db.WatchLists.OrderBy(r => r.Id).ToList();
        // Symbols are upper-cased and stored in file order.
        Assert.Equal(new[] { "NVDA", "TSM", "7203" }, rows.Select(r => r.Symbol));
        Assert.Equal(new[] { "Chips", "Chips", "" }, rows.Select(r => r.SectionName));
        // A NASDAQ entry is stored with exchange ISLAND in USD, while a TSE entry gets SMART in
        // JPY.
        Assert.Equal(("ISLAND", "USD"), (rows[0].Exchange, rows[0].Currency));
        Assert.Equal(("SMART", "JPY"), (rows[2].Exchange, rows[2].Currency));

        // A second file added after the table has rows; seeding again must leave the count at 3.
        File.WriteAllText(Path.Combine(_dir, "More.txt"), "NASDAQ:AAPL");
        SystemWatchListSeeder.EnsureSeeded(db, _dir, NullLogger.Instance);
        Assert.Equal(3, db.WatchLists.Count());
    }

    [Fact]
    public void InitializeData_ReadsTheDatabase_OrFallsBackToTheTvListFiles()
    {
        File.WriteAllText(Path.Combine(_dir, "Alpha.txt"), "###ETF,AMEX:SPY,NASDAQ:QQQ");
        File.WriteAllText(Path.Combine(_dir, "Beta.txt"), "NASDAQ:MSFT");
        try
        {
            // With no database, the lists come from the files in the directory, tagged by file
            // name.
            MyModel.InitializeData(null!, _dir);
            Assert.Equal(new[] { "Alpha", "Beta" }, MyModel.WatchListTags.Order());
            Assert.Equal(new[] { "MSFT", "QQQ", "SPY" }, MyModel.WatchList.Select(w => w.Contract.Symbol).Order());
            Assert.Equal("ETF", MyModel.WatchList.First(w => w.Contract.Symbol == "SPY").SectionName);
            // Loading also creates a bar entry under each symbol's key.
            Assert.True(MyModel.SymbolBars.ContainsKey("MSFT_USD"));

            using var db = NewDatabase();
            db.WatchLists.Add(new EfWatchList { ListName = "Db", Symbol = "AMD", Currency = "USD", SecType = "STK" });
            db.SaveChanges();
            // Once the database has rows, the files are ignored and only its list is loaded.
            MyModel.InitializeData(db, _dir);
            Assert.Equal(new[] { "Db" }, MyModel.WatchListTags);
            Assert.Equal("AMD", Assert.Single(MyModel.WatchList).Contract.Symbol);
        }
        finally
        {
            MyModel.LoadSystemWatchListsFromDtoRows([]);
        }
    }

    [Fact]
    public void IbkrParser_ReadsTradesUnderTheirCurrency_DropsRepeats_AndNormalizesSymbols()
    {
        // Tab-separated rows under a header, with currency lines that apply to the rows below
        // them, an identical repeated row, a futures code and a Total line that must not become a
        // trade.
        const string statement = "Trades\nSymbol\tDate/Time\tQuantity\tT. Price\tProceeds\tComm\n" +
            "USD\n" +
            "AAPL\t2026-12-01, 10:00:00\t20\t190.5\t-3810\t-1\n" +
            "AAPL\t2026-12-01, 10:00:00\t20\t190.5\t-3810\t-1\n" +
            "ESZ6\t2026-12-02, 11:30:00\t-1\t6050\t6050\t-2\n" +
            "Total\t\t\t\t-3810\t-3\n" +
            "EUR\n" +
            "SAP\t2026-12-03, 09:15:00\t-5\t240\t1200\t-1\n";

        var trades = new IbkrParser().ParseText(statement);

        Assert.Equal(3, trades.Count);
        Assert.Equal(("AAPL", TradeType.Buy, "USD"), (trades[0].Symbol, trades[0].Type, trades[0].Currency));
        // The futures code is cut to its root, and the negative quantity makes it a sell.
        Assert.Equal(("ES", TradeType.Sell, -1d), (trades[1].Symbol, trades[1].Type, trades[1].Quantity));
        // The timestamp keeps the statement's wall-clock value.
        Assert.Equal(("SAP", "EUR", new DateTime(2026, 12, 3, 9, 15, 0)), (trades[2].Symbol, trades[2].Currency, trades[2].Timestamp));

        // The statement's dot decimals read alike on a machine whose culture writes a comma.
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma; the parser must still read "190.5" as
        // 190.5.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal(190.5, new IbkrParser().ParseText(statement)[0].Price);
        }
        finally
        {
            // Restores the thread's culture so later tests are unaffected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task CSharpScript_ReturnsTheResult_OrTheCompileError()
    {
        var globals = new ScriptGlobals { Price = 21, RSI = 70 };

        // Script code sees the globals' members by name: 21 * 2 gives "42".
        Assert.Equal("42", await CSharpScriptService.EvaluateAsync("(Price * 2).ToString()", globals));
        Assert.Equal("high", await CSharpScriptService.EvaluateAsync("RSI > 60 ? \"high\" : \"low\"", globals));
        // A compile error comes back as a message with the warning prefix instead of an exception.
        Assert.StartsWith("⚠ 錯誤:", await CSharpScriptService.EvaluateAsync("Price +* ;", globals));
    }

    [Fact]
    public async Task EmailService_SendsTheConfirmationLinkOverStartTls_OrSkipsWithoutAHostOrTls()
    {
        // Port 0 lets the system choose a free port, which the options then read back.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var options = new EmailOptions
        {
            SmtpHost = "127.0.0.1",
            SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port,
            FromAddress = "noreply@lanbevik.test",
            FromName = "LanbeVik"
        };
        // Builds a new EmailService on each call, so later edits to options, such as the cleared
        // host, take effect.
        Task<bool> SendAsync() => new EmailService(Options.Create(options), NullLogger<EmailService>.Instance)
            .SendEmailConfirmationAsync("ann@example.com", "ann", "http://127.0.0.1:5200/confirm-email?userId=1&token=abc");

        // The test's SMTP peer holds a certificate for 127.0.0.1 that this user's store trusts.
        using var certificate = LoopbackCertificate();
        // The copy loaded from raw data carries no private key; only it goes into the user's root
        // store, and it is removed in finally.
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(trusted);
        try
        {
            // Accepting starts before the send, and the result is awaited afterwards.
            var received = AcceptOneSmtpMessageAsync(listener, certificate);
            Assert.True(await SendAsync());
            var (envelope, data) = await received;
            Assert.Contains("STARTTLS", envelope);
            Assert.Contains("RCPT TO:<ann@example.com>", envelope);
            // The data section is parsed as MIME to reach the plain-text body.
            var message = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data)));
            Assert.Contains("http://127.0.0.1:5200/confirm-email?userId=1&token=abc", message.TextBody);
        }
        finally
        {
            roots.Remove(trusted);
        }

        // A server that offers no STARTTLS never gets the link in plain text.
        var plain = AcceptOneSmtpMessageAsync(listener, null);
        Assert.False(await SendAsync());
        Assert.DoesNotContain("MAIL FROM", (await plain).Envelope);

        // An empty host returns false without connecting, which is why no accept is pending here.
        options.SmtpHost = "";
        Assert.False(await SendAsync());
    }

    private static X509Certificate2 LoopbackCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Valid from five minutes ago to one hour ahead, so small clock differences do not reject
        // it.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Exported as PFX and reloaded so that the certificate carries its private key, which
        // SslStream needs to act as server.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A minimal SMTP peer: records the commands and the data of one message; with a certificate it offers STARTTLS.</summary>
    private static async Task<(string Envelope, string Data)> AcceptOneSmtpMessageAsync(TcpListener listener, X509Certificate2? tls)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var log = new StringBuilder();
        var data = new StringBuilder();
        // The greeting must come first; the client waits for it before sending EHLO.
        await writer.WriteLineAsync("220 test ESMTP");
        var inData = false;
        // Runs until the client sends QUIT or closes the connection.
        while (await reader.ReadLineAsync() is { } line)
        {
            if (inData)
            {
                if (line == ".")
                {
                    inData = false;
                    await writer.WriteLineAsync("250 queued");
                }
                else
                {
                    // Undoes SMTP dot-stuffing: a line sent with a leading ".." gets one dot back.
                    data.AppendLine(line.StartsWith("..") ? line[1..] : line);
                }
                continue;
            }
            // Only commands are logged; message data goes to the separate builder.
            log.AppendLine(line);
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "DATA")
            {
                inData = true;
                await writer.WriteLineAsync("354 go on");
            }
            else if (verb == "QUIT")
            {
                await writer.WriteLineAsync("221 bye");
                break;
            }
            else if (verb == "STARTTLS" && tls != null)
            {
                await writer.WriteLineAsync("220 go ahead");
                // The client waits for the 220 reply before its handshake, so the plain reader
                // holds nothing unread when it is replaced by one over the TLS stream.
                var secure = new SslStream(stream);
                await secure.AuthenticateAsServerAsync(tls);
                reader = new StreamReader(secure, Encoding.ASCII);
                writer = new StreamWriter(secure, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            }
            else
            {
                // EHLO gets a two-line reply that lists STARTTLS only when a certificate is
                // present; every other command gets a plain 250.
                await writer.WriteLineAsync(verb != "EHLO" ? "250 ok" : tls != null ? "250-test\r\n250 STARTTLS" : "250 test");
            }
        }
        return (log.ToString(), data.ToString());
    }

    [Fact]
    public void PasswordHasher_VerifiesTheRightPasswordOnly()
    {
        var hash = PasswordHasher.HashPassword("s3cret!");

        // Each hash carries its own salt, so hashing the same password twice gives different
        // strings.
        Assert.NotEqual(hash, PasswordHasher.HashPassword("s3cret!"));
        Assert.True(PasswordHasher.VerifyPassword("s3cret!", hash));
        Assert.False(PasswordHasher.VerifyPassword("s3cret?", hash));
        // A null stored hash is rejected rather than throwing.
        Assert.False(PasswordHasher.VerifyPassword("s3cret!", null));
        // Changing the algorithm tag in the stored string makes verification fail.
        Assert.False(PasswordHasher.VerifyPassword("s3cret!", hash.Replace("PBKDF2", "MD5")));
        // Non-numeric or undecodable parts are rejected rather than throwing.
        Assert.False(PasswordHasher.VerifyPassword("s3cret!", "PBKDF2$many$abc$def"));
        // An extra "$" segment makes the format invalid.
        Assert.False(PasswordHasher.VerifyPassword("s3cret!", hash + "$extra"));
    }

    [Fact]
    public void GatewayLauncher_ProbesThePort_AndStartsNothingOffWindows()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // The probe succeeds while the listener accepts connections and fails once it stops.
        Assert.True(IbGatewayLauncher.IsGatewayListening("127.0.0.1", port));
        listener.Stop();
        Assert.False(IbGatewayLauncher.IsGatewayListening("127.0.0.1", port));
        // Off Windows the launcher starts nothing and reports false.
        if (!OperatingSystem.IsWindows())
            Assert.False(IbGatewayLauncher.TryStartGateway());
    }
}
