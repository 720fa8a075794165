/*
 * Runs the login, server check, keep-alive, kick, usage log and logout calls of ALTALIXWebLicense
 * inside a StandIn. Each test checks the return value together with the LastError, ErrorMessage or
 * Token it leaves. Each using block disposes its StandIn before the next block starts. The blocks
 * created with StandIn(false) expect ERROR_WEB_SERVER_NOT_FOUND, or ERROR_WEB_EXCEPTION once
 * DropReplies has been called.
 */
using TorviRa;
using Xunit;

namespace TorviRa.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoginIsRefusedByTheServer()
        {
            using (new StandIn())
            {
                // The expected message is the one LicenseServer sends with code 300 when both user
                // name and password are filled in. RuleTests maps code 300 to
                // ERROR_INVALID_USER_PWD.
                Assert.False(ALTALIXWebLicense.Login("reader", "secret", false));
                Assert.Equal(ALTALIXError.ERROR_INVALID_USER_PWD, ALTALIXWebLicense.LastError);
                Assert.Equal("This licence server grants no licence", ALTALIXWebLicense.ErrorMessage);

                Assert.False(ALTALIXWebLicense.Login("reader", "secret", true));
                Assert.Equal(ALTALIXError.ERROR_INVALID_USER_PWD, ALTALIXWebLicense.LastError);

                // LicenseServer answers code 9997 when either field is empty, and RuleTests maps
                // 9997 to ERROR_WEB_BAD_REQUEST.
                Assert.False(ALTALIXWebLicense.Login("", "secret", false));
                Assert.Equal(ALTALIXError.ERROR_WEB_BAD_REQUEST, ALTALIXWebLicense.LastError);
            }
            using (new StandIn(false))
            {
                Assert.False(ALTALIXWebLicense.Login("reader", "secret", false));
                Assert.Equal(ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND, ALTALIXWebLicense.LastError);
            }
            // This is the same StandIn(false) as above with DropReplies called first. The expected
            // error moves from ERROR_WEB_SERVER_NOT_FOUND to ERROR_WEB_EXCEPTION, so the two
            // failures can be told apart.
            using (StandIn server = new StandIn(false))
            {
                server.DropReplies();
                Assert.False(ALTALIXWebLicense.Login("reader", "secret", false));
                Assert.Equal(ALTALIXError.ERROR_WEB_EXCEPTION, ALTALIXWebLicense.LastError);
            }
        }

        [Fact]
        public void LicenseServerAvailableAnswersWhetherTheServerDoes()
        {
            using (new StandIn())
                Assert.True(ALTALIXWebLicense.LicenseServerAvailable());
            using (new StandIn(false))
                Assert.False(ALTALIXWebLicense.LicenseServerAvailable());
        }

        [Fact]
        public void KeepAliveFailsOnAnInvalidSessionOnly()
        {
            using (new StandIn())
            {
                // LicenseServer answers keepalive with a session_invalid string in a normal reply,
                // not a refusal. That reply is expected to give false and ERROR_SESSION_INVALID.
                Assert.False(ALTALIXWebLicense.KeepAlive());
                Assert.Equal(ALTALIXError.ERROR_SESSION_INVALID, ALTALIXWebLicense.LastError);
            }
            using (new StandIn(false))
            {
                // An unreachable server does not count as a lost session. KeepAlive still returns
                // true, and LastError records why no reply came.
                Assert.True(ALTALIXWebLicense.KeepAlive());
                Assert.Equal(ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND, ALTALIXWebLicense.LastError);
            }
        }

        [Fact]
        public void KickReadsTheRefusal()
        {
            using (new StandIn())
            {
                // Kick is refused with code 300, so it shares login's ERROR_INVALID_USER_PWD.
                // ErrorMessage is the text after "300. ".
                Assert.False(ALTALIXWebLicense.Kick());
                Assert.Equal(ALTALIXError.ERROR_INVALID_USER_PWD, ALTALIXWebLicense.LastError);
                Assert.Equal("No session was granted", ALTALIXWebLicense.ErrorMessage);
            }
        }

        [Fact]
        public void UsageReachesTheServerLog()
        {
            using (StandIn server = new StandIn())
            {
                Assert.True(ALTALIXWebLicense.LogMP3());
                Assert.True(ALTALIXWebLicense.LogSwitchUIMode(true));
                Assert.True(ALTALIXWebLicense.LogSwitchUIMode(false));
                // Each log call is expected to add one line, in call order. TrimEnd drops the
                // final newline so that Split gives exactly three entries. true means MODERN and
                // false means CLASSIC.
                Assert.Equal(new[] { "mp3", "Switched to MODERN UI", "Switched to CLASSIC UI" }, server.Log.TrimEnd().Split('\n'));
            }
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            using (new StandIn())
            {
                // Logout is expected to return true and empty Token while LastError reads
                // ERROR_MAX_LOGIN. LastError alone therefore does not tell whether Logout worked.
                StandIn.Grant("logout");
                Assert.True(ALTALIXWebLicense.Logout());
                Assert.Equal(ALTALIXError.ERROR_MAX_LOGIN, ALTALIXWebLicense.LastError);
                Assert.Equal("", ALTALIXWebLicense.Token);
            }
        }
    }
}
