/*
 * Tests parseResultMsg on its own. Each case puts a reply into m_sResult through StandIn, calls
 * the method by name, and reads LastError, ErrorMessage, Token and License. An error reply carries
 * "NNN. text" in error_description, the shape LicenseServer.refuse sends. A login reply carries
 * access_token, existingsession and productcode.
 */
using TorviRa;
using Xunit;

namespace TorviRa.Tests
{
    public class RuleTests
    {
        private static void parse(string sReply)
        {
            // LastError is reset first, so a code the parser does not map reads as ERROR_SUCCESS
            // rather than an error left over from an earlier test.
            StandIn.Set("m_Error", ALTALIXError.ERROR_SUCCESS);
            StandIn.Set("m_sResult", sReply);
            StandIn.Call("parseResultMsg");
        }

        /// <summary>
        /// The number before ". " chooses LastError, and the text after it becomes ErrorMessage in
        /// every case. For example, 725 gives ERROR_FILES_INVALID_ID. An unlisted number such as
        /// 123 leaves ERROR_SUCCESS.
        /// </summary>
        [Theory]
        [InlineData("200", ALTALIXError.ERROR_SUBSCRIPTION_EXPIRED)]
        [InlineData("300", ALTALIXError.ERROR_INVALID_USER_PWD)]
        [InlineData("400", ALTALIXError.ERROR_SN_BLOCKED)]
        [InlineData("500", ALTALIXError.ERROR_ACCOUNT_DISABLED)]
        [InlineData("501", ALTALIXError.ERROR_ACCOUNT_EXPIRED)]
        [InlineData("600", ALTALIXError.ERROR_MAX_LOGIN)]
        [InlineData("601", ALTALIXError.ERROR_OTHER_MACHINE)]
        [InlineData("720", ALTALIXError.ERROR_FILES_NONE)]
        [InlineData("723", ALTALIXError.ERROR_FILES_DOWNLOAD_FAILED)]
        [InlineData("724", ALTALIXError.ERROR_FILES_MIME_ERROR)]
        [InlineData("725", ALTALIXError.ERROR_FILES_INVALID_ID)]
        [InlineData("726", ALTALIXError.ERROR_FILES_UPLOAD_FAILED)]
        [InlineData("727", ALTALIXError.ERROR_FILES_DELETE_FAILED)]
        [InlineData("9997", ALTALIXError.ERROR_WEB_BAD_REQUEST)]
        [InlineData("9998", ALTALIXError.ERROR_WEB_SERVER_NOT_FOUND)]
        [InlineData("9999", ALTALIXError.ERROR_WEB_NO_CONNECTION)]
        [InlineData("123", ALTALIXError.ERROR_SUCCESS)]
        public void ErrorCodesMapToLastError(string sCode, ALTALIXError expected)
        {
            parse("{\"error\":\"invalid_grant\",\"error_description\":\"" + sCode + ". Told by the server\"}");

            Assert.Equal(expected, ALTALIXWebLicense.LastError);
            Assert.Equal("Told by the server", ALTALIXWebLicense.ErrorMessage);
        }

        [Fact]
        public void ErrorWithoutACodeIsCaught()
        {
            // This is the error shape without the "NNN. " prefix. It is expected to end in
            // ERROR_TRY_CATCH rather than in any mapped error.
            parse("{\"error\":\"invalid_grant\",\"error_description\":\"Told by the server\"}");

            Assert.Equal(ALTALIXError.ERROR_TRY_CATCH, ALTALIXWebLicense.LastError);
        }

        /// <summary>
        /// productcode values 7, 5 and 9 map to scan, bw and read. existingsession "yes" is
        /// expected to set ERROR_MAX_LOGIN while the token and licence are still set.
        /// </summary>
        [Theory]
        [InlineData("7", "no", ALTALIXLicense.scan, ALTALIXError.ERROR_SUCCESS)]
        [InlineData("5", "no", ALTALIXLicense.bw, ALTALIXError.ERROR_SUCCESS)]
        [InlineData("9", "yes", ALTALIXLicense.read, ALTALIXError.ERROR_MAX_LOGIN)]
        public void LoginReplySetsTokenSessionAndLicense(string sProduct, string sExisting, ALTALIXLicense license, ALTALIXError expected)
        {
            parse("{\"access_token\":\"abc123\",\"token_type\":\"bearer\",\"existingsession\":\"" + sExisting + "\",\"productcode\":\"" + sProduct + "\"}");

            Assert.Equal("abc123", ALTALIXWebLicense.Token);
            Assert.Equal(expected, ALTALIXWebLicense.LastError);
            Assert.Equal(license, ALTALIXWebLicense.License);
        }
    }
}
