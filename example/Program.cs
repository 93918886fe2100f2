/*
 * Runs two exchanges in turn, on ports named by the first two arguments at 115200 baud: an
 * IDEAPort round trip whose payload is formatted before sending and whose reply is formatted
 * after, then a Uart round trip of an assembled Message frame and a text line.
 */
namespace IDEA.Comm.Example
{
    using System;

    using IDEA.Comm.IP5;
    using IDEA.Comm.IP5.Models;
    using IDEA.Comm.Messaging;
    using IDEA.Comm.Uart;

    /// <summary>
    /// A short example: an exchange with an IP5 board on the first port, and a UART exchange on the second.
    /// On the stand-ins: stubs/serial-devices dotnet run --project example -- /dev/ttyUSB0 /dev/ttyUSB1
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IDEAPort board = new();
            board.InitializePort(args[0], 115200);

            // The buffer is allocated at TX_MAX, but count marks how much of it is used: two bytes
            // here.
            byte[] payload = new byte[IDEAPort.TX_MAX];
            payload[0] = 0x12;
            payload[1] = 0xAB;
            int count = 2;
            // Both buffer and count go by ref, so the call may replace the array and change the
            // length; later lines use the updated count.
            MessageAssembler.FixIDEAFormatForTX(ref payload, ref count);
            Console.WriteLine($"IP5 sent:      {BitConverter.ToString(payload, 0, count)}");

            int rxCount = board.SendReceive(payload, count, out byte[]? rx, new IDEAPortOptions());
            byte[] answer = rx!;
            Console.WriteLine($"IP5 answered:  {BitConverter.ToString(answer, 0, rxCount)}");
            // The raw reply is printed first and then formatted, so both forms show.
            MessageAssembler.FixIDEAFormatForRX(ref answer, ref rxCount);
            Console.WriteLine($"IP5 data:      {BitConverter.ToString(answer, 0, rxCount)}");
            board.ClosePort();

            Uart uart = new(args[1], 115200);
            Message message = new();
            byte[] frame = message.AssembleMessage(0x10, new byte[] { 0x01, 0x02 });
            int read = uart.SendReceiveByteArray(frame, out byte[] response);
            Console.WriteLine($"UART sent:     {BitConverter.ToString(frame)}");
            // CheckResponse is given the same command byte, 0x10, that built the frame.
            Console.WriteLine($"UART answered: {BitConverter.ToString(response, 0, read)} (CheckResponse: {message.CheckResponse(0x10, response)})");
            Console.WriteLine($"UART line:     {uart.SendReceiveString("hello\r\n")}");
            uart.Close();
        }
    }
}
