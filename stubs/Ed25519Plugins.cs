// Stand-in for the NuGet package MySqlConnector.Authentication.Ed25519, which is not served here.
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector.Authentication;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MySQLFront.Tests")]

namespace MySqlConnector.Authentication.Ed25519
{
    public static class Ed25519AuthenticationPlugin
    {
        /// <summary>
        /// Each call registers a new plugin, and the parsec Install below does the same, whereas
        /// the package's Install registers only on its first call.
        /// </summary>
        public static void Install() => AuthenticationPlugins.Register(new Ed25519Plugin("client_ed25519"));
    }

    public static class ParsecAuthenticationPlugin
    {
        public static void Install() => AuthenticationPlugins.Register(new Ed25519Plugin("parsec"));
    }

    // client_ed25519: secret = SHA-512(password); parsec: seed = PBKDF2-SHA512(password, salt), signs server || client scramble.
    internal sealed class Ed25519Plugin : IAuthenticationPlugin3
    {
        public Ed25519Plugin(string name) => Name = name;
        public string Name { get; }

        public byte[] CreateResponse(string password, ReadOnlySpan<byte> authenticationData)
        {
            CreateResponseAndPasswordHash(password, authenticationData, out var response, out _);
            return response;
        }

        public void CreateResponseAndPasswordHash(string password, ReadOnlySpan<byte> data, out byte[] authenticationResponse, out byte[] passwordHash)
        {
            var pw = Encoding.UTF8.GetBytes(password ?? "");
            using var sha = SHA512.Create();
            if (Name == "client_ed25519")
            {
                authenticationResponse = Sign(sha.ComputeHash(pw), data.Slice(0, 32).ToArray(), out passwordHash);
                return;
            }
            // data: server scramble (32) || 'P' || iteration factor || salt
            byte[] seed;
            using (var kdf = new Rfc2898DeriveBytes(pw, data.Slice(34).ToArray(), 1024 << data[33], HashAlgorithmName.SHA512))
                seed = kdf.GetBytes(32);
            var client = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(client);
            var sig = Sign(sha.ComputeHash(seed), data.Slice(0, 32).ToArray().Concat(client).ToArray(), out passwordHash);
            authenticationResponse = client.Concat(sig).ToArray();
        }

        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19, L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        static readonly BigInteger D = Mod(-121665 * Inv(121666)), D2 = Mod(2 * D), I = BigInteger.ModPow(2, (P - 1) / 4, P);
        static readonly BigInteger[] B = BasePoint();

        static BigInteger Mod(BigInteger x) => (x % P + P) % P;
        static BigInteger Inv(BigInteger x) => BigInteger.ModPow(x, P - 2, P);
        static BigInteger Num(byte[] b) => new BigInteger(b.Concat(new byte[1]).ToArray());
        static byte[] Bytes(BigInteger x) { var b = new byte[32]; var t = x.ToByteArray(); Array.Copy(t, b, Math.Min(32, t.Length)); return b; }

        static BigInteger[] BasePoint()
        {
            var y = Mod(4 * Inv(5));
            var xx = Mod((y * y - 1) * Inv(D * y * y + 1));
            var x = BigInteger.ModPow(xx, (P + 3) / 8, P);
            if (Mod(x * x - xx) != 0) x = Mod(x * I);
            if (!x.IsEven) x = P - x;
            return new[] { x, y, BigInteger.One, Mod(x * y) };
        }

        // Extended coordinates (X, Y, Z, T), unified addition of RFC 8032.
        static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0])), b = Mod((p[1] + p[0]) * (q[1] + q[0])), c = Mod(p[3] * D2 * q[3]), d = Mod(2 * p[2] * q[2]);
            BigInteger e = b - a, f = d - c, g = d + c, h = b + a;
            return new[] { Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h) };
        }

        static byte[] MulBase(BigInteger s)
        {
            BigInteger[] r = { 0, 1, 1, 0 }, q = B;
            for (; s > 0; s >>= 1, q = Add(q, q))
                if (!s.IsEven) r = Add(r, q);
            var z = Inv(r[2]);
            var enc = Bytes(Mod(r[1] * z));
            enc[31] |= (byte)(Mod(r[0] * z).IsEven ? 0 : 0x80);
            return enc;
        }

        // h = SHA-512 of the secret: clamped first half is the scalar, second half the nonce prefix; returns R || S.
        static byte[] Sign(byte[] h, byte[] m, out byte[] publicKey)
        {
            using var sha = SHA512.Create();
            var k = h.Take(32).ToArray();
            k[0] &= 248; k[31] &= 127; k[31] |= 64;
            var a = Num(k);
            publicKey = MulBase(a);
            var r = Num(sha.ComputeHash(h.Skip(32).Concat(m).ToArray())) % L;
            var R = MulBase(r);
            var kh = Num(sha.ComputeHash(R.Concat(publicKey).Concat(m).ToArray())) % L;
            return R.Concat(Bytes((r + kh * a) % L)).ToArray();
        }
    }
}
