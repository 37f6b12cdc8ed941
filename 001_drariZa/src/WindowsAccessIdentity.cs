using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace drariZa;

public sealed class WindowsAccessKeyMaterial
{
    internal WindowsAccessKeyMaterial(byte[] subjectPublicKeyInfo, long keyEpoch)
    {
        PublicKeyBase64 = Convert.ToBase64String(subjectPublicKeyInfo);
        Fingerprint = WindowsAccessIdentity.FingerprintOf(subjectPublicKeyInfo);
        KeyEpoch = keyEpoch;
    }

    public string Fingerprint { get; }
    public string PublicKeyBase64 { get; }
    public long KeyEpoch { get; }
}

public sealed class WindowsAccessInstallationDescriptor
{
    internal WindowsAccessInstallationDescriptor(string accessInstallationId, string reportedDisplayName, WindowsAccessKeyMaterial keyMaterial)
    {
        AccessInstallationId = accessInstallationId;
        ReportedDisplayName = reportedDisplayName;
        KeyMaterial = keyMaterial;
    }

    public string AccessInstallationId { get; }
    public string ReportedDisplayName { get; }
    public string Platform => "windows";
    public string DeviceClass => "desktop";
    public WindowsAccessKeyMaterial KeyMaterial { get; }
}

/// <summary>
/// This user's access installation: a P-256 signing key and an installation id created together once
/// and kept DPAPI-protected in %APPDATA%\drariZa.
/// </summary>
public sealed class WindowsAccessIdentity
{
    private const string FileName = "access-identity-v1.bin";
    private const int SchemaVersion = 1;
    private static readonly Regex InstallationIdPattern = new("^ai_[A-Za-z0-9_-]{22}$", RegexOptions.CultureInvariant);
    private readonly ECDsa key;

    private WindowsAccessIdentity(ECDsa key, string accessInstallationId, long keyEpoch)
    {
        this.key = key;
        Descriptor = new WindowsAccessInstallationDescriptor(
            accessInstallationId,
            WindowsAccessContract.NormalizeDisplayName(Environment.MachineName),
            new WindowsAccessKeyMaterial(key.ExportSubjectPublicKeyInfo(), keyEpoch));
    }

    public WindowsAccessInstallationDescriptor Descriptor { get; }

    public static WindowsAccessIdentity OpenOrCreate() =>
        OpenOrCreate(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "drariZa", FileName),
            data => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser),
            data => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));

    internal static WindowsAccessIdentity OpenOrCreate(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        if (File.Exists(path)) return Read(path, unprotect);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var id = "ai_" + WindowsAccessEncoding.EncodeBase64Url(RandomNumberGenerator.GetBytes(16));
        var privateKey = key.ExportPkcs8PrivateKey();
        var plain = JsonSerializer.SerializeToUtf8Bytes(new StoredIdentity
        {
            SchemaVersion = SchemaVersion,
            AccessInstallationId = id,
            KeyEpoch = 1,
            PrivateKey = Convert.ToBase64String(privateKey)
        });
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, protect(plain));
            File.Move(temporary, path, overwrite: false);
            return new WindowsAccessIdentity(key, id, 1);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another start created it first: its id and key win.
            key.Dispose();
            return Read(path, unprotect);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public byte[] Sign(byte[] data) =>
        key.SignData(data ?? throw new ArgumentNullException(nameof(data)), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static string RequireInstallationId(string value)
    {
        if (value is null || !InstallationIdPattern.IsMatch(value)) throw new ArgumentException("access_installation_id_invalid", nameof(value));
        return value;
    }

    public static string RequireFingerprint(string value) =>
        WindowsAccessContract.RequireBase64Url(value, 32, "access_public_key_fingerprint_invalid");

    internal static string FingerprintOf(byte[] subjectPublicKeyInfo) =>
        WindowsAccessEncoding.EncodeBase64Url(SHA256.HashData(subjectPublicKeyInfo));

    private static WindowsAccessIdentity Read(string path, Func<byte[], byte[]> unprotect)
    {
        byte[]? plain = null;
        byte[]? privateKey = null;
        ECDsa? key = null;
        try
        {
            plain = unprotect(File.ReadAllBytes(path));
            var stored = JsonSerializer.Deserialize<StoredIdentity>(plain) ?? throw new InvalidDataException("access_identity_store_invalid");
            if (stored.SchemaVersion != SchemaVersion || stored.KeyEpoch <= 0) throw new InvalidDataException("access_identity_store_invalid");
            privateKey = Convert.FromBase64String(stored.PrivateKey);
            key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(privateKey, out _);
            if (key.KeySize != 256) throw new InvalidDataException("access_identity_store_invalid");
            return new WindowsAccessIdentity(key, RequireInstallationId(stored.AccessInstallationId), stored.KeyEpoch);
        }
        catch (Exception exception)
        {
            key?.Dispose();
            if (exception is InvalidDataException) throw;
            throw new InvalidDataException("access_identity_store_invalid", exception);
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
            if (privateKey is not null) CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    private sealed class StoredIdentity
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
        [JsonPropertyName("access_installation_id")] public string AccessInstallationId { get; set; } = "";
        [JsonPropertyName("key_epoch")] public long KeyEpoch { get; set; }
        [JsonPropertyName("private_key")] public string PrivateKey { get; set; } = "";
    }
}
