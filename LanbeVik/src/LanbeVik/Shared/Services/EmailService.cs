/*
 * Sends a bilingual plain-text email-confirmation message over SMTP with MailKit, using the
 * configured EmailOptions. It returns false without sending when the SMTP host or from-address is
 * blank. Connection, authentication and send errors, including cancellation, are logged and return
 * false. It returns true only after both send and disconnect complete. The recipient address is
 * parsed before the try block, so a malformed address surfaces as an exception instead of false.
 */
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Options;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace LanbeVik.Shared.Services;

public sealed class EmailService : IEmailService {
    private readonly EmailOptions _options;
    private readonly ILogger<EmailService> _logger;

    public EmailService(IOptions<EmailOptions> options, ILogger<EmailService> logger) {
        LogTool.LogMethodEntry();
        _options = options.Value;
        _logger = logger;
    }

    public async Task<bool> SendEmailConfirmationAsync(string toEmail, string userName, string confirmationUrl, CancellationToken cancellationToken = default) {
        LogTool.LogMethodEntry();
        if (string.IsNullOrWhiteSpace(_options.SmtpHost)) {
            _logger.LogWarning("Email:SmtpHost 未設定，略過寄送驗證信。");
            return false;
        }
        if (string.IsNullOrWhiteSpace(_options.FromAddress)) {
            _logger.LogWarning("Email:FromAddress 未設定，略過寄送驗證信。");
            return false;
        }

        MimeMessage message = new();
        message.From.Add(new MailboxAddress(_options.FromName, _options.FromAddress));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = "LanbeVik — 請驗證您的電子郵件 / Verify your email";
        BodyBuilder body = new() {
            TextBody =
                $"您好 {userName}，\n\n請點選以下連結完成電子郵件驗證：\n{confirmationUrl}\n\n若您未註冊 LanbeVik，請忽略此信。\n\n---\nHello {userName},\n\nPlease verify your email by opening:\n{confirmationUrl}\n\nIf you did not register, you can ignore this message."
        };
        message.Body = body.ToMessageBody();

        try {
            using SmtpClient client = new();
            // Port 465 = SslOnConnect (implicit TLS), any other port = StartTls (e.g. 587): a server
            // that offers no STARTTLS gets neither the credentials nor the link in plain text.
            SecureSocketOptions socketOptions = _options.SmtpPort == 465
                ? SecureSocketOptions.SslOnConnect
                : SecureSocketOptions.StartTls;
            await client.ConnectAsync(_options.SmtpHost, _options.SmtpPort, socketOptions, cancellationToken);
            // With no SmtpUser the message is sent without authenticating, and SmtpPassword is
            // ignored.
            if (!string.IsNullOrEmpty(_options.SmtpUser)) {
                await client.AuthenticateAsync(_options.SmtpUser, _options.SmtpPassword, cancellationToken);
            }
            await client.SendAsync(message, cancellationToken);
            // A disconnect failure lands in the catch block and returns false, even though the
            // message was already sent.
            await client.DisconnectAsync(true, cancellationToken);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "寄送驗證信失敗：{To}", toEmail);
            return false;
        }
    }
}
