namespace IDEA.Comm.Messaging
{
    using System.Collections.Generic;
    using System;
    using Serilog;

    /// <summary>
    /// This class is used to process UART message
    /// </summary>
    public class Message
    {
        private List<byte> _assembledMessage = default!;
        private List<byte> _preAssembledMessage= default!;
        private byte _crc;
        private byte _command;
        private byte _messageStart;
        private byte _messageEnd;
        private byte _messageLength;
        private byte[]? _unPackedMessage;

        /// <summary>
        /// Stores last generated message or 0 if no message was generated.
        /// </summary>
        private byte[] LastMessageAssembled { get; set; } = null!;

        public Message()
        {
            SetDefaultProperties();
        }

        /// <summary>
        /// Layout is STX, length, command, then the data bytes unchanged. CheckResponse relies on
        /// the command sitting at index 2.
        /// </summary>
        private void PreAssembleMessage()
        {
            try
            {
                // Add header - STX, length and command
                this._preAssembledMessage.Add(this._messageStart);
                this._preAssembledMessage.Add(this._messageLength);
                this._preAssembledMessage.Add(this._command);

                // Add data - if the message contains data, packed the data
                if (this._unPackedMessage is not null)
                {
                    int arrayLength = this._unPackedMessage.Length;
                    for (int i = 0; i < arrayLength; i++)
                    {
                        this._preAssembledMessage.Add(this._unPackedMessage[i]);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Error preassembling message");
            }            
        }

        /// <summary>
        /// Assembles a byte array with the provided command and (optional) message.
        /// </summary>
        /// <param name="command">Command to send through UART.</param>
        /// <param name="message">Data. Byte array with information which needs to be sent. (null allowed).</param>
        /// <returns>Assembled message.</returns>
        public byte[] AssembleMessage(byte command, byte[] message)
        {
            // Resets all state, so nothing from a previous call ends up in this frame.
            SetDefaultProperties();
            this._unPackedMessage = message;
            this._command = command;

            try
            {
                // Get total length of message
                this.GetByteArrayLength();

                // Assemble header in List object
                this.PreAssembleMessage();

                // Add header and data to _AssembledMessage
                this._assembledMessage = this._preAssembledMessage;

                // Add ETX to Message
                this._assembledMessage.Add(this._messageEnd);

                // Add CRC to Message
                this.CalcCheckSum();

                // CalcCheckSum stores its result in _crc, which is appended here.
                this._assembledMessage.Add(this._crc);
                this.LastMessageAssembled = this._assembledMessage.ToArray();

            }
            catch (Exception ex)
            {                
                Log.Error(ex, "Error assembling message");
                throw new Exception($"AssembleMessage ex: Command = 0x{command:X2}. {ex.Message}", ex);
            }

            return this.LastMessageAssembled;
        }

        /// <summary>
        /// Returns 0 for a null or empty response and 1 when byte 0 is STX and byte 2 equals cmd.
        /// Any other response is logged and throws.
        /// </summary>
        public int CheckResponse(byte cmd, byte[]? response)
        {
            if (response == null || response.Length == 0) return 0;
            
            if (response[0] == this._messageStart && response[2] == cmd) return 1;
            
            Log.Warning("Response invalid. expSTX: {Start} rcvdSTX: {Response1} expCMD: {Cmd} rcvdCMD: {Response2}",
                this._messageStart, response[0],
                cmd, response[2]);

            throw new InvalidOperationException($"Response invalid. expSTX: {this._messageStart} rcvdSTX: {response[0]} expCMD: {cmd} rcvdCMD: {response[2]}");
        }

        // Generate CRC.
        private byte CalcCheckSum()
        {
            try
            {
                var arrayLength = this.GetByteArrayLength();
                if(arrayLength > this._assembledMessage.Count)
                {
                    Log.Warning("CalcCheckSum: GetByteArrayLength() {Length} greater than _assembledMessage.Count: {Count}", arrayLength, this._assembledMessage.Count);
                }
                // Inclusive bound: indices 0..length are STX through ETX. For example, command
                // 0x10 with data {0x01} sums 02 04 10 01 03 = 0x1A. Unlike MessageAssembler, STX
                // is included.
                for (int i = 0; i <= arrayLength; i++)
                {
                    this._crc += this._assembledMessage[i];
                }

                // Two's complement, so 0x1A gives 0xE6.
                this._crc = (byte)(~this._crc + 1);
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Error calculating checksum");
            }            

            return this._crc;
        }

        private byte GetByteArrayLength()
        {
            if (this._unPackedMessage is not null)
            {
                // Data length plus 3, e.g. 2 data bytes give 5. Stored as a byte, so data longer
                // than 252 bytes wraps the value.
                this._messageLength = (byte)(this._unPackedMessage.Length + 3);
            }
            else
            {
                this._messageLength = 3;
            }

            return this._messageLength;
        }

        /// <summary>
        /// Initialize properties to default values.
        /// </summary>
        private void SetDefaultProperties()
        {
            this._crc = 0x00;
            this._command = 0x00;
            this._messageStart = 0x02;
            this._messageEnd = 0x03;
            
            this._messageLength = 0x00;
            this._preAssembledMessage = new List<byte>();
            this._assembledMessage = new List<byte>();
            this.LastMessageAssembled = new byte[64];
        }

        public void PrintLastMessageAssembled()
        {
            Console.Write(BitConverter.ToString(this.LastMessageAssembled));
        }
    }
}
