namespace IDEA.Comm.Tests
{
    using System;
    using System.IO.Ports;
    using System.Threading.Tasks;

    using IDEA.Comm.IP5;
    using IDEA.Comm.IP5.Models;

    using Xunit;

    /// <summary>
    /// IDEAPort on the stand-ins of stubs/serial-devices: the stand-in board on /dev/ttyUSB0, and the bare line
    /// /dev/ttyUSB2, whose other end (/dev/ttyUSB2-device) the tests open to play the board byte by byte.
    /// </summary>
    public sealed class IDEAPortTests : IDisposable
    {
        private static readonly byte[] Payload = { 0x31, 0x32, 0x3A };

        private readonly IDEAPort port = new();
        private SerialPort? device;

        public void Dispose()
        {
            this.port.ClosePort();
            this.device?.Close();
        }

        [Fact]
        public void InitializePort_RefusesUnknownNameAndOpensListedOne()
        {
            // A name with no device behind it must be refused with ArgumentException, while a
            // present one opens and sets both flags.
            Assert.Throws<ArgumentException>(() => this.port.InitializePort("/dev/ttyUSB9", 115200));

            this.port.InitializePort("/dev/ttyUSB0", 115200);
            Assert.True(this.port.IsInitialized);
            Assert.True(this.port.IsPortOpen);

            this.port.ClosePort();
            Assert.False(this.port.IsInitialized);
            Assert.False(this.port.IsPortOpen);
        }

        [Fact]
        public void SendReceive_ReturnsBoardAnswerWithOptionsAndWithDefaults()
        {
            this.port.InitializePort("/dev/ttyUSB0", 115200);

            Assert.Equal(3, this.port.SendReceive(Payload, Payload.Length, out byte[]? rx, new IDEAPortOptions()));
            Assert.Equal(Payload, rx![..3]);

            // Null options are expected to fall back to defaults and give the same three bytes.
            Assert.Equal(3, this.port.SendReceive(Payload, Payload.Length, out rx, null!));
            Assert.Equal(Payload, rx![..3]);
        }

        [Fact]
        public void SendReceive_WithoutWaitAnswerReturnsReadyAfterAck()
        {
            this.port.InitializePort("/dev/ttyUSB0", 115200);

            // With WaitAnswer off, the call is expected to return two bytes, 0x30 then 0x31,
            // instead of the echoed payload.
            Assert.Equal(2, this.port.SendReceive(Payload, Payload.Length, out byte[]? rx, new IDEAPortOptions { WaitAnswer = false }));
            Assert.Equal(new byte[] { 0x30, 0x31 }, rx);
        }

        [Fact]
        public async Task SendReceive_ThrowsAfterMaxRetriesOfNak()
        {
            Task<int> board = this.PlayBoard(new byte[] { 0x05 }, new byte[] { 0x05 });

            // Both canned answers are NAK, so with MaxRetries 2 the port is expected to send twice
            // and then throw. A count of 2 and an empty receive buffer show that no third frame
            // went out.
            Assert.Throws<Exception>(() => this.port.SendReceive(Payload, Payload.Length, out _, new IDEAPortOptions { MaxRetries = 2 }));
            Assert.Equal(2, await board);
            Assert.Equal(0, this.device!.BytesToRead);
        }

        [Fact]
        public void SendReceive_ThrowsOnBoardErrorStatusAndOnWrongChecksum()
        {
            IDEAPortOptions options = new() { MaxRetries = 1 };

            // The checksum holds (0x3E+0x32+0x31+0x03+0x5C = 0x100, so 0 mod 256), but the status
            // byte is 0x32 rather than 0x30, which must surface as a board error.
            this.PlayBoard(new byte[] { 0x04, 0x02, 0x3E, 0x32, 0x31, 0x03, 0x5C });
            Exception ex = Assert.Throws<Exception>(() => this.port.SendReceive(Payload, Payload.Length, out _, options));
            Assert.Contains("[StatusByte] Board Error", ex.Message);

            // The status is 0x30 here, but the sum is 0x101, one over, so the failure must be the
            // checksum.
            this.PlayBoard(new byte[] { 0x04, 0x02, 0x3E, 0x30, 0x31, 0x03, 0x5F });
            ex = Assert.Throws<Exception>(() => this.port.SendReceive(Payload, Payload.Length, out _, options));
            Assert.Contains("Invalid Checksum", ex.Message);
        }

        [Fact]
        public void SendReceive_RecoversDamagedAnswerByAskingBoardToSendItAgain()
        {
            // The first answer sums to 0x201 and counts as damaged. The second sums to 0x200 and
            // is written only after the port sends another frame, so success depends on the port
            // asking again.
            this.PlayBoard(
                new byte[] { 0x04, 0x02, 0x3E, 0x30, 0x31, 0x32, 0x3A, 0x03, 0xF3 },
                new byte[] { 0x02, 0x3E, 0x30, 0x31, 0x32, 0x3A, 0x03, 0xF2 });

            IDEAPortOptions options = new() { MaxRetries = 1, Timeout = 300, RetransmitBoardMssg = true };
            Assert.Equal(3, this.port.SendReceive(Payload, Payload.Length, out byte[]? rx, options));
            Assert.Equal(Payload, rx![..3]);
        }

        /// <summary>
        /// Opens the IDEAPort on /dev/ttyUSB2 (once) and answers each frame that arrives on the other end with the next of answers.
        /// </summary>
        /// <returns>The number of frames answered.</returns>
        private Task<int> PlayBoard(params byte[][] answers)
        {
            // The port and the device end open only on the first call, so later calls in the same
            // test queue another answer script on the same line.
            if (this.device is null)
            {
                this.port.InitializePort("/dev/ttyUSB2", 115200);
                // With a ReadTimeout of 3000 ms, ReadByte throws TimeoutException if no frame
                // arrives, so the background task does not block forever.
                this.device = new SerialPort("/dev/ttyUSB2-device", 115200) { ReadTimeout = 3000 };
                this.device.Open();
            }

            SerialPort line = this.device;
            return Task.Run(() =>
            {
                foreach (byte[] answer in answers)
                {
                    // A frame counts as ended at the first 0x03; every byte before it is skipped.
                    while (line.ReadByte() != 0x03)
                    {
                    }

                    // This byte must be consumed so that the next search for 0x03 starts at the
                    // following frame.
                    line.ReadByte(); // checksum
                    line.Write(answer, 0, answer.Length);
                }

                return answers.Length;
            });
        }
    }
}
