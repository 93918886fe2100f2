/*
 * Exercises Uart on a loopback line, where each send is expected to come back unchanged. The tests
 * cover the name-and-baud constructor, the offset overloads, and the properties constructor
 * followed by an explicit Open.
 */
namespace IDEA.Comm.Tests
{
    using IDEA.Comm.IP5.Models;
    using IDEA.Comm.Messaging;
    using IDEA.Comm.Uart;

    using Xunit;

    /// <summary>
    /// Uart on the loopback plug of stubs/serial-devices (/dev/ttyUSB1): what is sent comes back.
    /// </summary>
    public class UartTests
    {
        private const string Loopback = "/dev/ttyUSB1";

        [Fact]
        public void NameAndBaudConstructor_OpensPortThatExchangesLinesAndBytes()
        {
            Uart uart = new(Loopback, 115200);
            Assert.True(uart.IsOpen);

            // The echoed line is expected back without its "\r\n" ending.
            Assert.Equal("hello", uart.SendReceiveString("hello\r\n"));
            Assert.Equal(0x5A, uart.WriteReadByte(0x5A));

            byte[] tx = { 0x01, 0x02, 0x03, 0x04 };
            Assert.Equal(4, uart.SendReceiveByteArray(tx, out byte[] rx));
            Assert.Equal(tx, rx[..4]);

            uart.Close();
            Assert.False(uart.IsOpen);
            // A second Close on a closed port is expected not to throw.
            uart.Close();
        }

        [Fact]
        public void SendReceiveByteArray_SendsFromOffsetAndReadsAtOffset()
        {
            Uart uart = new(Loopback, 115200);
            byte[] tx = { 0x09, 0x01, 0x02, 0x03 };

            // Sends the three bytes from tx offset 1 and expects the echo placed at rx index 2.
            Assert.Equal(3, uart.SendReceiveByteArray(tx, 1, out byte[] rx, 2));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, rx[2..5]);

            byte[] rb = new byte[0];
            // rb starts empty and is expected back four bytes long, with index 0 left at 0 and the
            // echo written from offset 1.
            Assert.Equal(3, uart.SendReceiveByteArray(tx, 1, ref rb, 1, 3));
            Assert.Equal(new byte[] { 0x00, 0x01, 0x02, 0x03 }, rb);

            uart.Close();
        }

        [Fact]
        public void PropertiesConstructorThenOpen_CarriesMessageFrame()
        {
            Uart uart = new(Loopback, 115200, "\r\n", new SerialPortProperties());
            uart.Open();
            Assert.True(uart.IsOpen);

            Message message = new();
            byte[] frame = message.AssembleMessage(0x10, new byte[] { 0x01, 0x02 });
            int count = uart.SendReceiveByteArray(frame, out byte[] rx);
            Assert.Equal(frame, rx[..count]);
            // CheckResponse accepts the echoed frame for its own command and returns 1.
            Assert.Equal(1, message.CheckResponse(0x10, rx));

            uart.Close();
            Assert.False(uart.IsOpen);
        }
    }
}
