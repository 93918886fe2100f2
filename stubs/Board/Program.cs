// Stand-in for an IP5 board, for machines that have none. stubs/serial-devices joins it to /dev/ttyUSB0:
// it reads the line on standard input and answers on standard output.
namespace IDEA.Comm.Stubs.Board
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class Program
    {
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x04, NAK = 0x05;
        private const byte ADDRESS = 0xE0, PC_ADDRESS = 0x3E, BOARD_READY = 0x30, RETRANSMIT = 0xF0;

        /// <summary>
        /// For each frame (STX, bytes through ETX, checksum): NAK when the bytes after STX through the checksum do not add up to 0;
        /// nothing when the frame is not for ADDRESS; the last answer again for the payload 0xF0; else ACK and an answer
        /// holding PC_ADDRESS, BOARD_READY and the payload.
        /// </summary>
        public static void Main()
        {
            using Stream input = System.Console.OpenStandardInput();
            using Stream output = System.Console.OpenStandardOutput();
            byte[] lastAnswer = [];

            while (true)
            {
                int b;
                while ((b = input.ReadByte()) != STX)
                {
                    if (b < 0)
                    {
                        return;
                    }
                }

                List<byte> frame = new();
                do
                {
                    if ((b = input.ReadByte()) < 0)
                    {
                        return;
                    }

                    frame.Add((byte)b);
                }
                while (b != ETX);

                if ((b = input.ReadByte()) < 0)
                {
                    return;
                }

                frame.Add((byte)b);

                if ((byte)frame.Sum(x => x) != 0)
                {
                    output.WriteByte(NAK);
                }
                else if (frame[0] == ADDRESS && frame.Count == 4 && frame[1] == RETRANSMIT)
                {
                    output.Write(lastAnswer);
                }
                else if (frame[0] == ADDRESS)
                {
                    List<byte> answer = [PC_ADDRESS, BOARD_READY, .. frame.Skip(1).Take(frame.Count - 3), ETX];
                    answer.Add((byte)-answer.Sum(x => x));
                    lastAnswer = [STX, .. answer];
                    output.WriteByte(ACK);
                    output.Write(lastAnswer);
                }

                output.Flush();
            }
        }
    }
}
