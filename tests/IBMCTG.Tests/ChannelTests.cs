/*
 * Exercises Channel and Container on their own, with no gateway: creating BIT containers from byte
 * arrays and CHAR containers from strings or from bytes with a CCSID, then reading, listing,
 * deleting and disposing them. The tests also cover the exceptions for disposed objects, invalid
 * or duplicate names, accessors of the wrong type and refused CCSIDs. CHAR containers built from
 * bytes are decoded in their CCSID when read, so several tests check that given bytes come back as
 * the expected text.
 */
using System;
using IBM.CTG;
using Xunit;

namespace IBMCTG.Tests
{
    public class ChannelTests
    {
        [Fact]
        public void ContainersAreCreatedReadListedDeletedAndDisposed()
        {
            var channel = new Channel("CHAN1");
            channel.CreateContainer("BITS", new byte[] { 1, 2, 3 });
            channel.CreateContainer("TEXT", "hello");
            // A byte array given with a CCSID makes a CHAR container, since GetCharData works on
            // it below, while the byte array without one above makes a BIT container.
            channel.CreateContainer("LATIN", new byte[] { 0x68, 0xE9 }, 819);

            Assert.Equal(new byte[] { 1, 2, 3 }, channel.GetContainer("BITS").GetBitData());
            Assert.Equal("hello", channel.GetContainer("TEXT").GetCharData());
            // A container created from a string reports CCSID 1208 when none is given.
            Assert.Equal(1208, channel.GetContainer("TEXT").Ccsid);
            Assert.Equal("h\u00e9", channel.GetContainer("LATIN").GetCharData());
            // The test does not rely on the order of GetContainerNames, so the names are sorted
            // ordinally before comparing.
            Assert.Equal(new[] { "BITS", "LATIN", "TEXT" }, Sorted(channel.GetContainerNames()));
            Assert.Equal(3, channel.GetContainers().Length);

            channel.DeleteContainer("BITS");
            Assert.Throws<ContainerNotFoundException>(() => channel.GetContainer("BITS"));
            // Deleting a name that is no longer present throws rather than doing nothing.
            Assert.Throws<ContainerNotFoundException>(() => channel.DeleteContainer("BITS"));

            Container text = channel.GetContainer("TEXT");
            // Disposing one container also removes it from its channel, as the name list that
            // follows shows, and makes the object itself unusable.
            text.Dispose();
            Assert.Equal(new[] { "LATIN" }, channel.GetContainerNames());
            Assert.Throws<ObjectDisposedException>(() => text.GetCharData());

            // After the channel is disposed, both reads and new containers are refused.
            channel.Dispose();
            Assert.Throws<ObjectDisposedException>(() => channel.GetContainerNames());
            Assert.Throws<ObjectDisposedException>(() => channel.CreateContainer("MORE", "x"));
        }

        [Fact]
        public void NamesAreCheckedAndNotReused()
        {
            Assert.Throws<InvalidNameException>(() => new Channel("HAS SPACE"));
            Assert.Throws<InvalidNameException>(() => new Channel(""));
            // Channel names run from 1 to 16 characters: this seventeen-character name is refused
            // and the sixteen-character one below is accepted.
            Assert.Throws<InvalidNameException>(() => new Channel("SEVENTEEN_CHARS_X"));
            Assert.Throws<ArgumentNullException>(() => new Channel(null));

            var channel = new Channel("SIXTEEN_CHARS_OK");
            channel.CreateContainer("DATA", "x");
            Assert.Throws<InvalidNameException>(() => channel.CreateContainer("BAD*NAME", "x"));
            // A name already in use is refused even when the new container would be of the other
            // type.
            Assert.Throws<ContainerExistsException>(() => channel.CreateContainer("DATA", new byte[1]));
            // Names are case-sensitive.
            channel.CreateContainer("data", "y");
            Assert.Equal(2, channel.GetContainerNames().Length);
        }

        [Fact]
        public void GettersAndSettersOfTheOtherTypeAreRefused()
        {
            var channel = new Channel("CHAN");
            Container bits = channel.CreateContainer("BITS", new byte[] { 9 });
            Container text = channel.CreateContainer("TEXT", "abc");

            // Each accessor checks the container type and throws instead of converting.
            Assert.Throws<ContainerTypeException>(() => bits.GetCharData());
            Assert.Throws<ContainerTypeException>(() => bits.SetData("abc"));
            Assert.Throws<ContainerTypeException>(() => text.GetBitData());
            Assert.Throws<ContainerTypeException>(() => text.SetData(new byte[] { 1 }));
            Assert.Equal(ContainerType.BIT, bits.Type);
            Assert.Equal(ContainerType.CHAR, text.Type);
        }

        [Fact]
        public void UnsupportedCcsidsAreRefusedAndLeaveTheChannelUnchanged()
        {
            var channel = new Channel("CHAN");
            Assert.Throws<NotSupportedException>(() => channel.CreateContainer("ODD", new byte[] { 1 }, 99999));
            // A CCSID of 0 is refused as out of range, while an unknown positive one is refused as
            // not supported.
            Assert.Throws<ArgumentOutOfRangeException>(() => channel.CreateContainer("ZERO", new byte[] { 1 }, 0));
            // Both refusals happen before anything is added, so the channel stays empty.
            Assert.Empty(channel.GetContainerNames());
        }

        [Fact]
        public void CharBytesReadBackAsTheirTextInTheirCcsid()
        {
            var channel = new Channel("CHAN");
            // "HELLO" in EBCDIC code page 37.
            Container c = channel.CreateContainer("EBCDIC", new byte[] { 0xC8, 0xC5, 0xD3, 0xD3, 0xD6 }, 37);
            Assert.Equal("HELLO", c.GetCharData());
            Assert.Equal(37, c.Ccsid);

            // CCSIDs whose first name in the table is unknown to .NET: Japanese and Korean.
            Assert.Equal("\u65e5\u672c", channel.CreateContainer("SJIS", new byte[] { 0x93, 0xFA, 0x96, 0x7B }, 943).GetCharData());
            Assert.Equal("\ud55c", channel.CreateContainer("KOREAN", new byte[] { 0xC7, 0xD1 }, 1363).GetCharData());
        }

        private static string[] Sorted(string[] names)
        {
            // Array.Sort works in place, so the caller's array is reordered and returned as is.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
