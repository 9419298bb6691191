/*
 * Checks what ValidarInstalacion answers when the licence sign-in is refused, both with no saved
 * token and with one that fails validation. The token file lives in the folder set by PATHTKN and
 * is deleted after each test, so no test sees another test's token.
 */
using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Text.Json;
using CalreNo.Models;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace CalreNo.Tests
{
    /// <summary>
    /// The licence check stays in force: the licence stand-in refuses every sign-in and no test
    /// makes a valid token.
    /// </summary>
    public class ValidarInstalacionTests : IDisposable
    {
        readonly string tokenFile = Path.Combine(ConfigurationManager.AppSettings["PATHTKN"], "evralix_token.json");

        public void Dispose() => File.Delete(tokenFile);

        [Fact]
        public void WithoutToken_SignsInAndReportsTheRefusal()
        {
            File.Delete(tokenFile);
            // The API refuses a known account with 400, which Main reports as the unpaid-fee text.
            // An unknown account gets 401 and the no-account text.
            Assert.Equal("Abono mensual impago.", new Main().ValidarInstalacion("sys", "30712345678"));
            Assert.Equal("No existe una cuenta activa.", new Main().ValidarInstalacion("sys", "20999999993"));
            // A refused sign-in writes no token file.
            Assert.False(File.Exists(tokenFile));
        }

        [Fact]
        public void WithATokenThatFailsValidation_SignsInAgainAndReportsTheRefusal()
        {
            // The token's validity ended an hour ago, so Main rejects it and signs in again.
            var expired = new JwtSecurityToken("issuer.example", "issuer.example", new[] { new Claim(ClaimTypes.NameIdentifier, "30712345678") },
                DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1),
                new SigningCredentials(new SymmetricSecurityKey(new byte[32]), SecurityAlgorithms.HmacSha256));
            File.WriteAllText(tokenFile, JsonSerializer.Serialize(new LoginReturn { Access_token = new JwtSecurityTokenHandler().WriteToken(expired) }));

            Assert.Equal("Abono mensual impago.", new Main().ValidarInstalacion("sys", "30712345678"));
        }
    }
}
