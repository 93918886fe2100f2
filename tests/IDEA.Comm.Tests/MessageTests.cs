/*
 * Checks Message's frame layout, response check and hex output on fixed commands.
 */
namespace IDEA.Comm.Tests
{
    using System;
    using System.IO;

    using IDEA.Comm.Messaging;

    using Xunit;

    public class MessageTests
    {
        [Fact]
        public void AssembleMessage_GivesStxLengthCommandDataEtxChecksum()
        {
            Message message = new();
            // The length byte counts from itself through ETX (5 = length, command, two data, ETX).
            // The checksum makes all bytes from STX onward sum to zero: 0x1D+0xE3 = 0x100. Null
            // data gives a frame with no data bytes.
            Assert.Equal(new byte[] { 0x02, 0x05, 0x10, 0x01, 0x02, 0x03, 0xE3 }, message.AssembleMessage(0x10, new byte[] { 0x01, 0x02 }));
            Assert.Equal(new byte[] { 0x02, 0x03, 0x20, 0x03, 0xD8 }, message.AssembleMessage(0x20, null!));
        }

        [Fact]
        public void CheckResponse_AnswersZeroOneOrThrows()
        {
            Message message = new();
            byte[] frame = message.AssembleMessage(0x10, new byte[] { 0x01 });
            // A null or empty answer gives 0, the matching frame gives 1, and another command
            // throws.
            Assert.Equal(0, message.CheckResponse(0x10, null));
            Assert.Equal(0, message.CheckResponse(0x10, Array.Empty<byte>()));
            Assert.Equal(1, message.CheckResponse(0x10, frame));
            Assert.Throws<InvalidOperationException>(() => message.CheckResponse(0x11, frame));
        }

        [Fact]
        public void PrintLastMessageAssembled_WritesFrameAsHex()
        {
            Message message = new();
            message.AssembleMessage(0x20, null!);
            TextWriter console = Console.Out;
            StringWriter output = new();
            try
            {
                // Output goes to a StringWriter and is restored in finally, so the exact text,
                // with no newline, can be compared.
                Console.SetOut(output);
                message.PrintLastMessageAssembled();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("02-03-20-03-D8", output.ToString());
        }
    }
}
