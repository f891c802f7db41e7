using System.Net.Mail;

namespace ZentaVia.Services;

public static class EmailAddress
{
    /// <summary>Whether <paramref name="text"/> is one e-mail address with a dotted domain (name@example.com).</summary>
    public static bool IsValid(string? text) =>
        MailAddress.TryCreate(text?.Trim(), out var address) && address.Address == text!.Trim() && address.Host.Contains('.') && !address.Host.EndsWith('.');
}
