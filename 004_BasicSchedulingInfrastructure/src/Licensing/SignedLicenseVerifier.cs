/*
 * Checks a license document by parsing a JSON envelope of base64 payload and signature, verifying
 * the RSA SHA-256 signature with the constructor's PEM public key, then parsing and validating the
 * signed claims. Parse and crypto errors are wrapped, so callers only need to handle
 * InvalidDataException.
 */
namespace BasicScheduling.Infrastructure.Licensing;

using System.Security.Cryptography;
using System.Text.Json;

public sealed record LicenseEnvelope(string Payload, string Signature);

public sealed record LicenseClaims(int SchemaVersion, string LicenseId, string Name, string Email, string Plan, DateTimeOffset IssuedAt, DateTimeOffset? ExpiresAt);

public sealed class SignedLicenseVerifier(string publicKeyPem)
{
	/// <summary>
	/// Verifies a signed license's RSA signature and validity dates.
	/// Throws InvalidDataException if the file is invalid or tampered.
	/// </summary>
	public LicenseClaims Verify(string document, DateTimeOffset now)
	{
		// The size check runs before any parsing, so oversized input (over 65,536 characters) is
		// never deserialized.
		if (document.Length > 64 * 1024) throw new InvalidDataException("License file is too large.");
		try
		{
			var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(document) ?? throw new InvalidDataException("License file is empty.");
			// Malformed base64 throws FormatException, which the catch below wraps.
			var payload = Convert.FromBase64String(envelope.Payload);
			var signature = Convert.FromBase64String(envelope.Signature);
			using var rsa = RSA.Create();
			rsa.ImportFromPem(publicKeyPem);
			if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
				throw new InvalidDataException("License signature is not valid.");
			var claims = JsonSerializer.Deserialize<LicenseClaims>(payload) ?? throw new InvalidDataException("License details are missing.");
			// IssuedAt may be up to five minutes ahead of now, and a null ExpiresAt means the
			// license never expires.
			if (claims.SchemaVersion != 1
				|| !Guid.TryParse(claims.LicenseId, out _)
				|| claims.Plan != "free-early-access"
				|| string.IsNullOrWhiteSpace(claims.Name)
				|| !System.Net.Mail.MailAddress.TryCreate(claims.Email, out var mail)
				|| mail.Address != claims.Email
				|| claims.IssuedAt > now.AddMinutes(5)
				|| claims.ExpiresAt is not null && claims.ExpiresAt <= claims.IssuedAt
				|| claims.ExpiresAt is not null && claims.ExpiresAt <= now)
				throw new InvalidDataException("License details or validity dates are not valid.");
			return claims;
		}
		catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException)
		{
			throw new InvalidDataException("This is not a valid SequenceBoard license file.", ex);
		}
	}
}
