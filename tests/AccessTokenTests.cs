/*
 * Runs the token server with one key pair and points AIP_HOST at it. The right pair must get a
 * token that this server issued, and a wrong secret must get no token plus the server's error
 * text.
 */
using Stubs;
using System;
using Xunit;

namespace BigAssistant.Tests
{
    public class AccessTokenTests
    {
        [Fact]
        public void TokenForKnownPairOnlyFromAipHost()
        {
            using (var server = new TokenServer("api-key", "secret-key"))
            {
                Environment.SetEnvironmentVariable("AIP_HOST", server.BaseAddress);
                try
                {
                    Assert.True(server.Issued(AccessToken.GetToken("api-key", "secret-key").access_token));

                    var refused = AccessToken.GetToken("api-key", "other-secret");
                    Assert.Null(refused.access_token);
                    Assert.Equal("Client authentication failed", refused.error_description);
                }
                finally
                {
                    // AIP_HOST is process-wide, so it is cleared even when an assertion fails.
                    Environment.SetEnvironmentVariable("AIP_HOST", null);
                }
            }
        }
    }
}
