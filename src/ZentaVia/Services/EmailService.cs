using System.Net.Mail;

namespace ZentaVia.Services;

/// <summary>
/// Sends e-mail with System.Net.Mail. The server is the setting ZENTAVIA_SMTP_HOST (<c>host</c> or <c>host:port</c>);
/// ZENTAVIA_SMTP_PICKUP_DIR instead drops each message as an .eml file in that folder (tries and tests).
/// </summary>
public static class EmailService
{
    /// <summary>
    /// The setting is read on each use, so a change takes effect at the next send.
    /// </summary>
    private static string? PickupDirectory => Environment.GetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR");

    private static string? Host => Environment.GetEnvironmentVariable("ZENTAVIA_SMTP_HOST");

    /// <summary>True when a server or pickup folder is set.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(PickupDirectory) || !string.IsNullOrWhiteSpace(Host);

    public static async Task SendAsync(string from, string to, string subject, string body, string attachmentName, byte[] attachment, string mediaType = "application/pdf")
    {
        // Disposing the message also disposes its attachment and that attachment's stream.
        using var message = new MailMessage(from, to, subject, body);
        message.Attachments.Add(new Attachment(new MemoryStream(attachment), attachmentName, mediaType));
        using var client = new SmtpClient();
        // When both settings are set, the pickup folder wins.
        if (!string.IsNullOrWhiteSpace(PickupDirectory))
        {
            // The folder may not exist yet. The client is given its full path.
            Directory.CreateDirectory(PickupDirectory);
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = Path.GetFullPath(PickupDirectory);
        }
        else
        {
            // The setting is read as "host" or "host:port".
            var parts = Host!.Split(':');
            client.Host = parts[0];
            // Without a port the default is 25. A port that is not a number makes int.Parse throw.
            client.Port = parts.Length > 1 ? int.Parse(parts[1]) : 25;
        }
        await client.SendMailAsync(message);
    }
}
