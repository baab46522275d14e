using System.Security.Cryptography;

namespace Tunnel;

/// <summary>Коды подключения баз вида FYAB-XXXX-XXXX.</summary>
internal static class Activation
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>Новый случайный код подключения.</summary>
    public static string GenerateCode()
    {
        var b = RandomNumberGenerator.GetBytes(8);
        var c = b.Select(x => Alphabet[x % Alphabet.Length]).ToArray();
        return $"FYAB-{new string(c, 0, 4)}-{new string(c, 4, 4)}";
    }
}
