using System.Security.Cryptography;
using System.Text;

namespace ModularEngineer;

/// <summary>
/// The product's ciphers: licence text, request envelopes, the API signature and the converters'
/// command-line arguments. Namespace ModularEngineer, so that it does not meet
/// System.Security.Cryptography.DES where both are imported.
/// </summary>
public static class DES
{
    private const string LicenseKey = "MEngLicA";
    private const string LicenseIV = "LicA2024";
    private const string RequestKey = "MEngReqP";
    private const string RequestIV = "ReqP2024";
    private const string ApiKey = "MEngApiS";
    private const string ApiIV = "ApiS2024";
    private const string ArgumentKey = "MEngArgs";
    private const string ArgumentIV = "Args2024";

    public static string LisenceEncrypt_A(string plain) => System.Convert.ToBase64String(Encrypt(plain, LicenseKey, LicenseIV));

    public static string LisenceDecrypt_A(string cipher) => Decrypt(System.Convert.FromBase64String(cipher), LicenseKey, LicenseIV);

    public static string LisenceEncrypt_P(string plain) => System.Convert.ToBase64String(Encrypt(plain, RequestKey, RequestIV));

    /// <summary>Inverse of LisenceEncrypt_P, for the stand-in server that reads the envelope.</summary>
    public static string LisenceDecrypt_P(string cipher) => Decrypt(System.Convert.FromBase64String(cipher), RequestKey, RequestIV);

    public static string APIEncrypt(string plain) => System.Convert.ToBase64String(Encrypt(plain, ApiKey, ApiIV));

    /// <summary>Hex, so that it goes unquoted into a command line.</summary>
    public static string EncryptDES(string plain) => System.Convert.ToHexString(Encrypt(plain, ArgumentKey, ArgumentIV));

    /// <summary>Inverse of EncryptDES, for the stand-in converter that reads its arguments.</summary>
    public static string DecryptDES(string cipher) => Decrypt(System.Convert.FromHexString(cipher), ArgumentKey, ArgumentIV);

    public static string MD5Encrypt(string text, string encodingName)
    {
        byte[] hash = MD5.HashData(Encoding.GetEncoding(encodingName).GetBytes(text));
        return System.Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static byte[] Encrypt(string plain, string key, string iv)
    {
        using var des = System.Security.Cryptography.DES.Create();
        des.Key = Encoding.ASCII.GetBytes(key);
        return des.EncryptCbc(Encoding.UTF8.GetBytes(plain), Encoding.ASCII.GetBytes(iv));
    }

    private static string Decrypt(byte[] cipher, string key, string iv)
    {
        using var des = System.Security.Cryptography.DES.Create();
        des.Key = Encoding.ASCII.GetBytes(key);
        return Encoding.UTF8.GetString(des.DecryptCbc(cipher, Encoding.ASCII.GetBytes(iv)));
    }
}
