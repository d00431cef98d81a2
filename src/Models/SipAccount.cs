/*
 * Holds SIP account settings, checks them against their data-annotation rules, and builds the
 * registrar URI from server, port and transport.
 */
using System.ComponentModel.DataAnnotations;

namespace SytaNo.Models;

public sealed class SipAccount
{
    [Required, StringLength(255)]
    public string SipServer { get; set; } = "";

    [Range(1, 65535)]
    public int SipPort { get; set; } = 5060;

    [RegularExpression("UDP|TCP|TLS", ErrorMessage = "Transport must be UDP, TCP, or TLS.")]
    public string Transport { get; set; } = "UDP";

    [Required, StringLength(128)]
    public string Username { get; set; } = "";

    public string Password { get; set; } = "";

    [StringLength(128)]
    public string DisplayName { get; set; } = "DorbeVio";

    [Range(60, 14400)]
    public int RegistrationExpirySeconds { get; set; } = 14400;

    /// <summary>
    /// TLS, compared case-insensitively, selects the sips scheme: host, port 5061 and TLS give
    /// sips:host:5061;transport=tls.
    /// </summary>
    public string Registrar =>
        $"{(Transport.Equals("TLS", StringComparison.OrdinalIgnoreCase) ? "sips" : "sip")}:{SipServer}:{SipPort};transport={Transport.ToLowerInvariant()}";

    public IReadOnlyList<string> Validate()
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(this, new ValidationContext(this), results, validateAllProperties: true);
        // Returns an empty array when every rule passes, and a rule without a message becomes a
        // generic one.
        return results.Select(x => x.ErrorMessage ?? "Invalid setting.").ToArray();
    }
}
