/*
 * Checks MessageAssembler's framing, checksum and nibble encoding, each of which rewrites the
 * array and count in place.
 */
namespace IDEA.Comm.Tests
{
    using System;

    using IDEA.Comm.IP5;

    using Xunit;

    public class MessageAssemblerTests
    {
        [Fact]
        public void AssembleMessage_FramesPayloadWithAndWithoutAddress()
        {
            byte[] frame = new byte[16];
            frame[0] = 0x31;
            frame[1] = 0x32;
            int count = 2;
            // With address 0xE0, the checksum makes every byte after STX sum to zero:
            // 0xE0+0x31+0x32+0x03 = 0x146, and adding 0xBA gives 0x200.
            MessageAssembler.AssembleMessage(ref frame, ref count, true, 0xE0);
            Assert.Equal(new byte[] { 0x02, 0xE0, 0x31, 0x32, 0x03, 0xBA }, frame[..count]);

            frame = new byte[16];
            frame[0] = 0x31;
            frame[1] = 0x32;
            count = 2;
            // Without an address: 0x31+0x32+0x03 = 0x66, and 0x66+0x9A = 0x100.
            MessageAssembler.AssembleMessage(ref frame, ref count, false);
            Assert.Equal(new byte[] { 0x02, 0x31, 0x32, 0x03, 0x9A }, frame[..count]);
        }

        [Fact]
        public void AssembleMessage_RefusesCountOverMaximum()
        {
            byte[] frame = new byte[16];
            int count = 5;
            // A count of 5 exceeds the maximum of 4 given as the last argument.
            Assert.Throws<ArgumentOutOfRangeException>(() => MessageAssembler.AssembleMessage(ref frame, ref count, true, 0xE0, 4));
        }

        [Fact]
        public void FixIDEAFormat_SplitsBytesAfterOffsetAndJoinsThemBack()
        {
            byte[] payload = new byte[16];
            payload[0] = 0xAA;
            payload[1] = 0x12;
            payload[2] = 0xF0;
            int count = 3;
            // From offset 1, each byte splits into two, with 0x30 added to each nibble: 0x12 gives
            // 0x31 0x32 and 0xF0 gives 0x3F 0x30, so the count grows from 3 to 5.
            MessageAssembler.FixIDEAFormatForTX(ref payload, ref count, 1);
            Assert.Equal(new byte[] { 0xAA, 0x31, 0x32, 0x3F, 0x30 }, payload[..count]);

            byte[] received = { 0x31, 0x32, 0x3F, 0x30 };
            count = 4;
            MessageAssembler.FixIDEAFormatForRX(ref received, ref count);
            Assert.Equal(new byte[] { 0x12, 0xF0 }, received[..count]);
        }

        [Fact]
        public void FixIDEAFormatForTX_RefusesPayloadThatWouldOverflow()
        {
            byte[] payload = new byte[16];
            int count = 3;
            // Three bytes would double to six, which is past the maximum of 5.
            Assert.Throws<ArgumentOutOfRangeException>(() => MessageAssembler.FixIDEAFormatForTX(ref payload, ref count, 0, 5));
        }

        [Fact]
        public void Add30sAndRemove30s_ChangeOnlyBytesFromOffset()
        {
            byte[] payload = { 0xAA, 0x01, 0x0F };
            int count = 3;
            // Adds 0x30 only from offset 1 and leaves the count at 3.
            MessageAssembler.Add30sToPayload(ref payload, ref count, 1);
            Assert.Equal(new byte[] { 0xAA, 0x31, 0x3F }, payload);

            MessageAssembler.Remove30sFromPayload(ref payload, ref count, 1);
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x0F }, payload);
        }

        [Fact]
        public void MakeUint_PutsFirstNibbleHighest()
        {
            Assert.Equal(0xFEDCBA98u, MessageAssembler.MakeUint(0xF, 0xE, 0xD, 0xC, 0xB, 0xA, 0x9, 0x8));
        }
    }
}
