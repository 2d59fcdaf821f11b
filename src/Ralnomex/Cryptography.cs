using System.Security.Cryptography;
using System.Text;

namespace Ralnomex;

/// <summary>
/// Encrypts a resource bundle with AES. The key is the SHA-256 of the name and the IV is taken
/// from the key, so the same data and name always give the same bundle.
/// </summary>
internal class Cryptography : IDisposable
{
    private readonly Aes _aes = Aes.Create();
    private readonly byte[] _iv;

    internal Cryptography(string name)
    {
        _aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        _iv = SHA256.HashData(_aes.Key)[..16];
    }

    internal byte[] Encrypt(byte[] data)
    {
        return _aes.EncryptCbc(data, _iv);
    }

    public void Dispose()
    {
        _aes.Dispose();
    }
}
