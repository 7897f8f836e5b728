/*
 * Checks both Ed25519-based sign-in methods, each in its own way. The first test creates an
 * account that uses ed25519 on the server named by the MYSQL_* environment variables. It then
 * signs in with that account's password and expects a refusal when one letter is changed. The
 * second test builds a parsec response offline and verifies it with BouncyCastle's Ed25519 against
 * a public key derived separately from the same password and salt.
 */
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;
using MySqlConnector.Authentication.Ed25519;
using Bc = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

namespace MySQLFront.Tests;

public class AuthenticationPluginTests
{
    static MySqlConnection Open(string user, string password)
    {
        // uint.Parse throws when MYSQL_PORT is unset, so Open needs MYSQL_HOST and MYSQL_PORT in
        // the environment.
        var c = new MySqlConnection(new MySqlConnectionStringBuilder { Server = Environment.GetEnvironmentVariable("MYSQL_HOST"), Port = uint.Parse(Environment.GetEnvironmentVariable("MYSQL_PORT")), UserID = user, Password = password }.ConnectionString);
        c.Open();
        return c;
    }

    [Fact]
    public void Ed25519AccountSignsInAndWrongPasswordIsRefused()
    {
        AuthenticationPlugins.Install();
        using var root = Open(Environment.GetEnvironmentVariable("MYSQL_USER"), Environment.GetEnvironmentVariable("MYSQL_PASSWORD"));
        new MySqlCommand("DROP USER IF EXISTS 'mf_ed25519'@'%'; CREATE USER 'mf_ed25519'@'%' IDENTIFIED VIA ed25519 USING PASSWORD('hasło 25519')", root).ExecuteNonQuery();
        try
        {
            using (var c = Open("mf_ed25519", "hasło 25519"))
                Assert.Equal("mf_ed25519@%", new MySqlCommand("SELECT CURRENT_USER()", c).ExecuteScalar());
            // The wrong password differs only in l versus ł, and the sign-in must fail with
            // AccessDenied rather than any other error.
            Assert.Equal(MySqlErrorCode.AccessDenied, Assert.Throws<MySqlException>(() => Open("mf_ed25519", "haslo 25519")).ErrorCode);
        }
        finally { new MySqlCommand("DROP USER 'mf_ed25519'@'%'", root).ExecuteNonQuery(); }
    }

    [Fact]
    public void ParsecResponseIsSignatureOfBothScramblesByKeyFromPasswordAndSalt()
    {
        byte[] server = new byte[32], salt = new byte[18];
        new Random(7).NextBytes(server); new Random(8).NextBytes(salt);
        // Factor byte 1 gives 1024 << 1 = 2048 PBKDF2 iterations in the plugin, the same count
        // used below; the salt follows 'P' and the factor.
        var response = new Ed25519Plugin("parsec").CreateResponse("tajne", server.Concat(new byte[] { (byte)'P', 1 }).Concat(salt).ToArray());
        // The signed message is the server scramble followed by the client's random scramble,
        // which the response carries in its first 32 bytes.
        byte[] pk = new byte[32], message = server.Concat(response.Take(32)).ToArray();
        using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("tajne"), salt, 2048, HashAlgorithmName.SHA512))
            Bc.GeneratePublicKey(kdf.GetBytes(32), 0, pk, 0);
        // A 32-byte client scramble followed by a 64-byte signature.
        Assert.Equal(96, response.Length);
        Assert.True(Bc.Verify(response, 32, pk, 0, message, 0, message.Length));
    }
}
