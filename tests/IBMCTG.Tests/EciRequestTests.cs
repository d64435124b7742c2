/*
 * Checks the COMMAREA buffer and JWT limits of EciRequest without any connection. Data is held as
 * a copy in both directions, null clears it, and copying out needs a large enough target array.
 * Sizes are accepted up to 32767 bytes for the COMMAREA and 4096 characters for the JWT.
 */
using System;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    public class EciRequestTests
    {
        [Fact]
        public void CommareaDataIsKeptAsACopy()
        {
            var request = new EciRequest();
            byte[] data = { 1, 2, 3 };
            request.SetCommareaData(data);
            // Changing the caller's array after the set must not reach the request.
            data[0] = 99;

            byte[] read = request.GetCommareaData();
            Assert.Equal(new byte[] { 1, 2, 3 }, read);
            // The array GetCommareaData returned is a copy too, so writing to it leaves the
            // request unchanged.
            read[1] = 99;
            Assert.Equal(new byte[] { 1, 2, 3 }, request.GetCommareaData());
            Assert.Equal(3, request.CommareaLength);

            byte[] into = new byte[5];
            // Copying into a longer array fills only the first CommareaLength bytes and leaves the
            // other two at zero.
            request.GetCommareaData(into);
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0 }, into);

            request.SetCommareaData(null);
            Assert.Null(request.GetCommareaData());
            Assert.Equal(0, request.CommareaLength);
        }

        [Fact]
        public void CommareaIsLimitedTo32767Bytes()
        {
            var request = new EciRequest();
            request.SetCommareaData(new byte[32767]);
            // The refused set leaves the earlier 32767-byte buffer in place.
            Assert.Throws<ArgumentOutOfRangeException>(() => request.SetCommareaData(new byte[32768]));
            Assert.Equal(32767, request.CommareaLength);
        }

        [Fact]
        public void CopyingIntoATooSmallArrayIsRefused()
        {
            var request = new EciRequest();
            request.SetCommareaData(new byte[] { 1, 2, 3 });
            Assert.Throws<ArgumentOutOfRangeException>(() => request.GetCommareaData(new byte[2]));
            Assert.Throws<ArgumentNullException>(() => request.GetCommareaData(null));
        }

        [Fact]
        public void AJwtOverTheLengthLimitIsRefused()
        {
            var request = new EciRequest();
            request.SetJWTToken(new string('a', 4096));
            // One character over 4096 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => request.SetJWTToken(new string('a', 4097)));
        }
    }
}
