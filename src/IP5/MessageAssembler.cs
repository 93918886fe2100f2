namespace IDEA.Comm.IP5
{
    using System;

    public static class MessageAssembler
    {
        /// <summary>
        /// Frames TxMssg[0..txCount) in place as STX, optional address, payload, ETX and checksum,
        /// and sets txCount to the framed length. For example, 31 32 with address E0 becomes 02 E0
        /// 31 32 03 BA.
        /// </summary>
        public static void AssembleMessage(ref byte[] TxMssg, ref int txCount, bool useAddress, int address = 0xE0, int? overriddenTxMaxCount = default)
        {
            int MaxCount = overriddenTxMaxCount ?? IDEAPort.TX_MAX;

            byte[] tempTxMssg = new byte[MaxCount];

            int idx = 0;
            int chks = 0;

            if (txCount > MaxCount)
            {
                throw new ArgumentOutOfRangeException(nameof(txCount), txCount, $"TX Message must be lower or equal than {MaxCount}."); // Should not happen.
            }

            tempTxMssg[idx++] = IDEAPort.STX_BYTE;

            if (useAddress)
            {
                tempTxMssg[idx++] = (byte)address;
                chks += address;
            }

            for (int i = 0; i < txCount; i++)
            {
                tempTxMssg[idx++] = TxMssg[i];
                chks += TxMssg[i];
            }

            tempTxMssg[idx++] = IDEAPort.ETX_BYTE;
            chks += IDEAPort.ETX_BYTE;
            // Two's complement of the sum of address, payload and ETX, with STX excluded. The cast
            // keeps the low 8 bits, e.g. 0x146 gives 0xBA.
            chks = (byte)(~chks + 1);
            tempTxMssg[idx++] = (byte)chks;
            txCount = idx;
            Array.Copy(tempTxMssg, TxMssg, txCount);
        }

        /// <summary>
        /// Split every byte from offset on into two bytes, each holding one nibble with char '0' (0x30) added.
        /// Bytes before offset are copied unchanged.
        /// </summary>
        /// <param name="payload">Byte array that is being appended</param>
        /// <param name="count">Number of bytes in the payload</param>
        /// <param name="offset">How many bytes are copied unchanged before adding 0x30</param>
        public static void FixIDEAFormatForTX(ref byte[] payload, ref int count, int offset = 0, int? overriddenTxMaxCount = default)
        {
            int MaxCount = overriddenTxMaxCount ?? IDEAPort.TX_MAX;

            // Doubles the whole count, including unencoded offset bytes, so this bound is at least
            // the real output size.
            if (count * 2 > MaxCount)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count * 2, $"(TX Message * 2) must be lower or equal than {MaxCount}."); // Should not happen.
            }

            int newCount = 0;
            byte[] tempPayload = new byte[MaxCount];

            for (int i = 0; i < count; i++)
            {
                if (i >= offset)
                {
                    tempPayload[newCount] = (byte)(0x30 | ((payload[i] >> 4) & 0x0F));
                    tempPayload[newCount + 1] = (byte)(0x30 | (payload[i] & 0x0F));
                    newCount += 2;
                }
                else
                {
                    tempPayload[newCount] = payload[i];
                    ++newCount;
                }
            }

            // Example: {0x05, 0xA7} with offset 1 becomes {0x05, 0x3A, 0x37}, and count goes from
            // 2 to 3.
            count = ((count - offset) * 2) + offset;
            Array.Copy(tempPayload, payload, count);
        }

        // Remove 0x30
        // Receive function joins every two nibble bytes into one byte
        public static void FixIDEAFormatForRX(ref byte[] payload, ref int count, int? overridenRxMaxCount = default)
        {
            // The default cap is TX_MAX even though this handles received data.
            int MaxCount = overridenRxMaxCount ?? IDEAPort.TX_MAX;

            int i;
            int j = 0;
            byte[] tempPayload = new byte[MaxCount];

            if (count == 0)
            {
                return;
            }

            // Pairs bytes as high then low, using only each byte's low nibble, e.g. 0x3A, 0x37
            // gives 0xA7. count is halved, so it is expected to be even.
            for (i = 0; i < count; i += 2)
            {
                tempPayload[j] = MakeByte(payload[i], payload[i + 1]);
                j++;
            }

            count = count / 2;
            Array.Copy(tempPayload, payload, count);

        }

        /// <summary>
        /// Add 0x30 to payload(response) 
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="count"></param>
        /// <param name="offset"></param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static void Add30sToPayload(ref byte[] payload, ref int count, int offset = 0)
        {
            if (count > IDEAPort.TX_MAX)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, $"TX Message must be lower or equal than {IDEAPort.TX_MAX}.");
            }

            for (int i = 0; i < count; i++)
            {
                if (i >= offset)
                {
                    // OR rather than add: only inputs 0x00–0x0F map cleanly to 0x30–0x3F, e.g.
                    // 0x07 gives 0x37.
                    payload[i] = (byte)(0x30 | payload[i]);
                }
            }
        }

        /// <summary>
        /// Remove 0x30 from payload(response) 
        /// </summary>
        /// <param name="payload">Byte array which contains message from lift board</param>
        public static void Remove30sFromPayload(ref byte[] payload, ref int count, int offset = 0)
        {
            if (count > IDEAPort.RX_MAX)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, $"RX Message must be lower or equal than {IDEAPort.RX_MAX}.");
            }

            for (int i = 0; i < count; i++)
            {
                if (i >= offset)
                {
                    // Keeps the low nibble, e.g. 0x3A gives 0x0A.
                    payload[i] = (byte)(0x0F & payload[i]);
                }
            }
        }



        /// <summary>
        /// Return byte from high and low nibble. High nibble comes from high byte.
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <returns></returns>
        public static byte MakeByte(byte high, byte low)
        {
            return (byte)(HighNibble(high) | LowNibble(low));
        }

        /// <summary>
        /// Return low nibble from byte.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static byte LowNibble(byte b)
        {
            return (byte)(0x0F & b);
        }

        public static byte LowNibble(int b)
        {
            return (byte)(0x0F & b);
        }

        /// <summary>
        /// Return high nibble from byte.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static byte HighNibble(byte b)
        {
            // Moves b's low nibble into the high half; the cast drops the original high nibble.
            // For example, 0x3A gives 0xA0.
            return (byte)(b << 4);
        }

        public static byte HighNibble(int b)
        {
            return (byte)(b << 4);
        }

        /// <summary>
        /// Make uint from 8 nibbles (N7 ... N0).
        /// </summary>
        /// <param name="N7">MSB</param>
        /// <param name="N0">LSB</param>
        /// <returns></returns>
        public static uint MakeUint(byte N7, byte N6, byte N5, byte N4, byte N3, byte N2, byte N1, byte N0)
        {

            // Each argument should be 0–15; larger values spill into the neighbouring nibble. For
            // example, 1 through 8 give 0x12345678.
            return (uint)(N7 << 28) | (uint)(N6 << 24) | (uint)(N5 << 20) | (uint)(N4 << 16) | (uint)N3 << 12 | (uint)N2 << 8 | (uint)N1 << 4 | N0;
        }

    }
}
