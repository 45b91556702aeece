/*
 * Update-integrity constants: a base64 public-key string and four publisher header names, plus the
 * two update-preference values.
 */
namespace pl.elmetix.eViewCore;

public static class UpdateIntegrity
{
    /// <summary>
    /// The key text is kept as one base64 literal.
    /// </summary>
    public const string PublicKeySpkiBase64 =
      "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7pXXMDkrcQfO3XQu5p4q0m6YOHLetvNANja+z0fvr6G+ilEbpjqzb+7EMm0nCm8o9AF6bsK2msOb4Ve8uAK7zw==";

    public const string PublisherTimestampHeaderName = "X-EView-Publisher-Timestamp";
    public const string PublisherNonceHeaderName = "X-EView-Publisher-Nonce";
    public const string PublisherBodySha256HeaderName = "X-EView-Publisher-Body-Sha256";
    public const string PublisherSignatureHeaderName = "X-EView-Publisher-Signature";
}

public static class eViewUpdatePreference
{
    /// <summary>
    /// Normal is 0 and Beta is 1.
    /// </summary>
    public const int Normal = 0;
    public const int Beta = 1;
}
