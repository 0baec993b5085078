using System.Collections.Generic;
using Aldevel.WebAPI.Cmd;
using MILAVIK;
using Xunit;

namespace MRPlayer2.Tests
{
    // MILAVIK's helpers as 004 runs them
    public class LibraryTests
    {
        [Fact]
        public void AuthorityRoundTripsThroughAes()
        {
            var account = new ResAccount { authList = new List<AuthList> {
                new AuthList { AuthID = "VMS_SETTING", AuthType = "1", Description = "settings" },
                new AuthList { AuthID = "WEB_FUNC_REPORT", AuthType = "2", Description = "report" } } };
            string sealedText = account.SerializeAuthority();
            // The sealed text must not carry the AuthIDs in the clear.
            Assert.DoesNotContain("VMS_SETTING", sealedText);

            var back = account.DeserializeAuthority(sealedText);
            Assert.Equal(2, back.Count);
            Assert.Equal("VMS_SETTING", back[0].AuthID);
            Assert.Equal("2", back[1].AuthType);
            Assert.Equal("WEB_FUNC_REPORT", back[1].AuthID);
        }

        [Fact]
        public void KeyPairLinesSplitAtFirstEqualsAndUpperCaseKeys()
        {
            // "Name=a=b" splits at its first "=" only. The blank line and the line without "="
            // give no entry, " 80 \r" is trimmed to "80", and keys are upper-cased.
            var dic = STRING.KeyPairDataToDictionary("Name=a=b\n\nnoequals\nport= 80 \r", "\n");
            Assert.Equal("a=b", dic["NAME"]);
            Assert.Equal("80", dic["PORT"]);
            Assert.Equal(2, dic.Count);
            // An index past the last token gives an empty string.
            Assert.Equal("", STRING.GetToken("a|b", '|', 5));
        }
    }
}
