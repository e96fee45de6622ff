/*
 * Checks CxDongle against a runtime with no dongle. Each query should report absence, and
 * UpdateDongles should not throw. Also checks StringToHex parsing.
 */
using System;
using Xunit;

namespace RaldaZa.Secure.Tests
{
    public class CxDongleTests
    {
        [Fact]
        public void FindsNoDongleOnThisMachine()
        {
            using (var dongle = new CxDongle())
            {
                Assert.False(dongle.Exist());
                Assert.False(dongle.Login(1));
                Assert.Null(dongle.GetDongle());
                Assert.Equal("", dongle.GetDongleSn());
                Assert.Empty(dongle.GetDongles());
                dongle.UpdateDongles();
            }
        }

        [Fact]
        public void StringToHexReadsTwoDigitsPerByte()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1F }, CxDongle.StringToHex("0A1F"));
            // Lowercase digits are read, and the unpaired final digit "7" is dropped, giving one
            // byte.
            Assert.Equal(new byte[] { 0xFF }, CxDongle.StringToHex("ff7"));
            Assert.Throws<FormatException>(() => CxDongle.StringToHex("zz"));
        }
    }
}
