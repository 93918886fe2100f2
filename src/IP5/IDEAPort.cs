/*
 * Exchanges framed byte messages with a board over a serial port. InitializePort opens the port.
 * Each SendReceive call then, under a lock, applies its options and frames the payload in the
 * shared TxMssg buffer via MessageAssembler.AssembleMessage. It then retries a sequence of flush,
 * chunked write, one-byte ACK/NAK read and, if an answer is expected, ReadData's parse of STX,
 * address, status, data, ETX and checksum. The settings fields are shared state rewritten on every
 * call, so one caller's options stay in effect until the next call. With retransmission enabled,
 * ReadData asks the board to resend its last reply instead of failing at once.
 */
namespace IDEA.Comm.IP5
{
    using System;
    using System.IO.Ports;
    using System.Linq;

    using Serilog;

    using IDEA.Comm.IP5.Models;

    public class IDEAPort
    {
        // Max TX byte array length written to the port at once is _txChunkSize

        public const int _txChunkSize = 2048; // BYTES
        /// <summary>
        /// Null until InitializePort builds it; the private helpers dereference it with ! and rely
        /// on SendReceive having checked it first.
        /// </summary>
        private SerialPort? _port;

        /// <summary>
        /// Member values are the rates in bits per second, so casting a member gives the int that
        /// InitializePort takes.
        /// </summary>
        public enum BaudRate
        {
            br9600 = 9600,
            br3844 = 38400,
            br115200 = 115200
        }


        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Snapshot of _port.IsOpen taken only when InitializePort or ClosePort runs; SendReceive
        /// checks _port.IsOpen directly instead.
        /// </summary>
        public bool IsPortOpen { get; private set; } = false;
        /// <summary>
        /// Per-exchange settings, replaced at the start of every SendReceive from its options or
        /// UseDefaultProperties; timeouts are milliseconds as SerialPort uses them.
        /// </summary>
        private int Timeout { get; set; } = 500;
        private int ACKTimeout { get;  set; } = 100;
        private int MaxRetries { get;  set; } = 3;
        private bool WaitAnswer { get;  set; } = true; // since now it is using the ACK + RETRY mechanism
        private bool UseAddress { get;  set; } = true;
        /// <summary>
        /// Byte written after STX in outgoing frames; replies are checked against PC_ADDRESS
        /// instead.
        /// </summary>
        private int Address { get; set; } = 0xE0;
        private bool RetransmitBoardMssg { get; set; } = true;
        private bool UseStatusByte { get;  set; } = true;

        /// <summary>
        /// RX_MAX caps the data bytes ReadData stores and TX_MAX caps the payload MessageAssembler
        /// accepts, unless a call passes its own limit.
        /// </summary>
        public const int RX_MAX = 4096;
        public const int TX_MAX = 4096; // BYTES
        /// <summary>
        /// Upper bound on attempts in ReadData's loop when retransmission is enabled.
        /// </summary>
        public const int SEND_RECEIVE_MAX_RETRIES = 4;
        public const int WAIT_ACK_MAX_RETRIES = 1;
        public const int PC_ADDRESS = 0x3E; // 0x3E

        // Controls and Responses
        public const int STX_BYTE = 0x02;
        public const int ETX_BYTE = 0x03;
        /// <summary>
        /// ReadACK accepts only these two bytes after a send; any other byte throws.
        /// </summary>
        public const int ACK_BYTE = 0x04;
        public const int NAK_BYTE = 0x05;

        // Board Responses
        public const int BOARD_READY = 0x30;
        public const int WRONG_MSSG = 0x31;
        public const int CARD_ERROR = 0x32;
        public const int UNKNOWN_MSSG = 0x33;
        public const int SLAVE_TX_ERROR = 0x34;
        public const int SCP_ERROR = 0x35;
        public const int CAN_ERROR = 0x36;
        public const int BOARD_NOT_READY = 0x37;

        // Used in Retransmit mechanism
        public const int CAN_FRAMES_MAX = 0xFF;
        /// <summary>
        /// Opcode sent alone by RetransmitBoardMessage to ask the board for its last reply again.
        /// </summary>
        public const int RETRANSMIT_BOARD_MSSG = 0xF0;

        /// <summary>
        /// Taken only by SendReceive, so whole exchanges, including the settings and TxMssg writes,
        /// do not interleave between threads; InitializePort and ClosePort do not take it.
        /// </summary>
        private readonly object syncRoot = new();
        /// <summary>
        /// Shared 16 KiB buffer reused by every SendReceive; its length bounds txCount before
        /// framing, while AssembleMessage applies the smaller TX_MAX or override limit.
        /// </summary>
        private byte[] TxMssg = new byte[16 * 1024];

        /// <summary>
        /// These match a new IDEAPortOptions but last only until the first SendReceive overwrites
        /// them.
        /// </summary>
        public IDEAPort()
        {
            IsInitialized = false;
            IsPortOpen = false;
            Timeout = 1000;
            ACKTimeout = 1000;
            MaxRetries = 4;
            WaitAnswer = true;
            UseAddress = true;
            Address = 0xE0;
            RetransmitBoardMssg = false;
            UseStatusByte = true;
        }

        // Initialize port.
        public void InitializePort(string COMname, int baudrate)
        {
            // A second call returns at once even with another port name or rate; ClosePort must
            // run first to reopen.
            if (IsInitialized)
            {
                return;
            }

            // Ordinal, case-sensitive match against the names the OS reports; an unknown name
            // throws before any SerialPort is created.
            if (!SerialPort.GetPortNames().Any(x => x == COMname))
            {
                throw new ArgumentException("Specified port: " + COMname + " Does not exist.", nameof(COMname));
            }

            this.ACKTimeout = 1000;
            
            
            // Set port properties
            try
            {
                // Read and write timeouts set here are overwritten per exchange by SendData,
                // ReadACK and ReadData.
                this._port = new SerialPort(COMname, baudrate)
                {
                    DataBits = 8,
                    WriteTimeout = 1000,
                    ReadTimeout = 1000,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None
                };
                this._port.Open();
                this.IsPortOpen = this._port.IsOpen;
            }
            catch (Exception ex)
            {
                // IsInitialized stays false on failure, so a later call can try again.
                Log.Error(ex, "Could not connect to {Name}. {Message}", COMname, ex.Message);
                throw new Exception($"Could not connect to {COMname}. {ex.Message}", ex);
            }

            this.IsInitialized = true;
        }

        /// <summary>
        /// Close COM port.
        /// </summary>
        public void ClosePort()
        {
            if (this._port is not null)
            {
                // Clearing the flag lets InitializePort build a new port; _port is kept, so
                // SendReceive afterwards throws the closed-port error rather than the
                // not-initialized one.
                this.IsInitialized = false;
                this._port.Close();
                this.IsPortOpen = this._port.IsOpen;
            }
        }

        /// <summary>
        /// Clear input buffer.
        /// </summary>
        private void FlushInputBuffer()
        {
            this._port!.DiscardInBuffer();
        }

        /// <summary>
        /// Clear output buffer
        /// </summary>
        private void FlushOutputBuffer()
        {
            this._port!.DiscardOutBuffer();
        }

        /// <summary>
        /// Clear both in and out buffers.
        /// </summary>
        private void FlushBuffers()
        {
            this.FlushInputBuffer();
            this.FlushOutputBuffer();
        }

        /// <summary>
        /// Retransmit last board command. Instead of retransmitting all commands manually if received message has mistakes 
        /// this function can automatically transmit last executed command. This function will return last transmitted mssg
        /// with the same format and from now if it receives any error it will transmit last command on its own...
        /// </summary>
        private void RetransmitBoardMessage()
        {
            // Drops any partial or corrupt reply still buffered so the resent reply starts at a
            // fresh STX.
            this.FlushBuffers();
            // Eight bytes suffice: one opcode byte with an address frames as STX, address, 0xF0,
            // ETX, checksum, five bytes.
            byte[] txMssg = new byte[1 + 6 + 1]; // OPCODE + data bytes + MSB CS;
            int txCount = 1;
            txMssg[0] = RETRANSMIT_BOARD_MSSG;
            MessageAssembler.AssembleMessage(ref txMssg, ref txCount, true, this.Address);

            // Sent with a 200 ms write timeout and no ACK read; the calling ReadData loop then
            // reads the resent reply.
            this.SendData(in txMssg, txCount, 200);
        }

        // Send data through port
        private bool SendData(in byte[] txMssg, int txCount, int timeout)
        {
            // Set per call because SendReceive and RetransmitBoardMessage pass different timeouts.
            this._port!.WriteTimeout = timeout;
            // Writes at most _txChunkSize bytes at a time; for example, txCount 5000 goes out as
            // 2048, 2048 and 904 bytes.
            for (int i = 0; i < txCount; i += _txChunkSize)
            {
                int countToSend = Math.Min(_txChunkSize, txCount - i);
                byte[] txData = new byte[countToSend];
                Array.Copy(txMssg, i, txData, 0, countToSend);

                try
                {
                    this._port.Write(txData, 0, countToSend); // Write buffer through port
                }
                catch(Exception ex)
                {
                    throw new Exception("[SendData] " + ex.Message, ex);
                }
                
            }

            return true;
        }


        private bool ReadACK()
        {
            int rxChar;

            // Waits for the ACK up to ACKTimeout rather than Timeout; a timeout is rethrown
            // wrapped, and SendReceive counts it as a failed attempt.
            this._port!.ReadTimeout = this.ACKTimeout;
            try
            {
                rxChar = this._port.ReadByte();
            }
            catch (Exception ex)
            {
                throw new Exception("[ReadACK] " + ex.Message, ex);
            }

            // NAK returns false so SendReceive resends; any other byte, such as 0x02, throws and
            // also ends that attempt.
            switch (rxChar)
            {
                case ACK_BYTE:
                    return true;

                case NAK_BYTE:
                    return false;

                default:
                    throw new InvalidOperationException($"Invalid ACK received: 0x{rxChar:X2}");
            }
        }

        /// <summary>
        ///     This function read response from COM port (i.e: message is expected to be received
        ///     like this STX + ADDRESS + STATUS + data + ETX + CS).
        /// </summary>
        /// <param name="RxMssg">Received data</param>
        private bool ReadData(out byte[] RxMssg, out int rxCount, int timeout, int? overriddenRxMaxCount = default)
        {

            // Caps stored data bytes only; header, ETX and checksum are not counted.
            int MaxCount = overriddenRxMaxCount ?? RX_MAX;

            this._port!.ReadTimeout = timeout;
            int rxChar;
            int CS;

            // Allocated once; every attempt writes again from index 0.
            RxMssg = new byte[MaxCount];
            rxCount = 0;

            for (int i = 0; i < SEND_RECEIVE_MAX_RETRIES; i++)
            {
                // Checksum restarts each attempt and covers address, status, data and ETX, never
                // STX.
                CS = 0;
                try
                {
                    try
                    {
                        rxChar = this._port.ReadByte(); // First read STX
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error reading STX byte", ex);
                    }

                    if (rxChar != STX_BYTE)
                    {
                        throw new InvalidOperationException($"Wrong STX byte: {rxChar:X2}.");
                    }

                    if (this.UseAddress)
                    {
                        try
                        {
                            rxChar = this._port.ReadByte(); // Second read Address
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error reading ADDR byte", ex);
                        }

                        // Replies must carry PC_ADDRESS (0x3E), not the board Address used when
                        // sending.
                        if (rxChar != PC_ADDRESS)
                        {
                            throw new InvalidOperationException($"Wrong PC ADDRESS byte: {rxChar:X2}.");
                        }
                        else
                        {
                            CS += rxChar;
                        }
                    }


                    if (this.UseStatusByte)
                    {
                        try
                        {
                            rxChar = this._port.ReadByte(); // Third read status byte (check OP_CODE)
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error reading board status byte", ex);
                        }

                        // Only BOARD_READY (0x30) lets the read continue; each listed error code
                        // and any other value throw, ending this attempt.
                        switch (rxChar)
                        {
                            case BOARD_NOT_READY:
                                throw new InvalidOperationException($"[StatusByte] Board Not Ready");
                            case WRONG_MSSG:
                                throw new InvalidOperationException($"[StatusByte] Wrong Message");
                            case CARD_ERROR:
                                throw new InvalidOperationException($"[StatusByte] Board Error");
                            case UNKNOWN_MSSG:
                                throw new InvalidOperationException($"[StatusByte] Unknown message");
                            case SLAVE_TX_ERROR:
                                throw new InvalidOperationException($"[StatusByte] Slave Tx Error");
                            case SCP_ERROR:
                                throw new InvalidOperationException($"[StatusByte] SCP Error");
                            case CAN_ERROR:
                                throw new InvalidOperationException($"[StatusByte] CAN Error");
                            case BOARD_READY:
                                break; // This is corect MSSG
                            default:
                                throw new InvalidOperationException($"[StatusByte] Invalid board status response.");
                        }

                        CS += rxChar;
                    }

                    // Reset because an earlier attempt may have stored bytes.
                    rxCount = 0;
                    while (true)
                    {
                        try
                        {
                            rxChar = this._port.ReadByte();
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error reading data byte", ex);
                        }

                        CS += rxChar;
                        // The first 0x03 ends the frame, so a data byte equal to ETX_BYTE is taken
                        // as the terminator.
                        if (rxChar == ETX_BYTE)
                        {
                            try
                            {
                                rxChar = this._port.ReadByte();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Error reading CHKS byte", ex);
                            }

                            // Two's complement of the sum: address 0x3E, status 0x30, data 0x31
                            // and ETX 0x03 sum to 0xA2, so the expected checksum is 0x5E.
                            byte CS2 = (byte)(~CS + 1);

                            if (CS2 != rxChar)
                            {
                                throw new InvalidOperationException($"Invalid Checksum: {rxChar:X2} (Exp: {CS2:X2}).");
                            }

                            return true;
                        }

                        // Tested after the ETX check, so exactly MaxCount data bytes are accepted
                        // and one more throws.
                        if (rxCount >= MaxCount)
                        {
                            throw new InvalidOperationException("RX Message Overflow.");
                        }

                        RxMssg[rxCount++] = (byte)rxChar;
                    }
                }
                catch (Exception e)
                {
                    // Without RetransmitBoardMssg the first error is rethrown with a [ReadData]
                    // prefix; with it, the error is logged, the board is asked to resend and the
                    // loop reads again.
                    if (i >= SEND_RECEIVE_MAX_RETRIES || !this.RetransmitBoardMssg)
                    {
                        throw new Exception("[ReadData] " + e.Message, e);
                    }
                    else
                    {
                        Log.Error("[ReadData] ex: {Message}. Retries left: {Count}.", e.Message, SEND_RECEIVE_MAX_RETRIES - i);
                        this.RetransmitBoardMessage(); // NOTE: This brings more combined problems
                    }
                }
            }

            // Reached when every attempt failed with retransmission on; SendReceive then records
            // an error and resends the frame.
            return false;

        }



        /// <summary>
        /// Send TX message to PC Board. PC board response is received as well, and returned by this function.
        /// *NOTE: DO NOT ADD CHARACTER 0x30 OR 0x31 to payload.
        /// </summary>
        /// <param name="payload">ByteArray that will be transmitted (payload length should be -1, without the last byte in this array!)</param>
        /// <param name="txCount">A number of transmitted bytes</param>
        /// <param name="RxMssg">Received Message. PC Board response can be empty, if in case there is no response from PC Board.</param>
        /// <returns>Number of bytes in Response ByteArray.</returns>
        public int SendReceive(
            in byte[] payload,
            int txCount,
            out byte[]? RxMssg,
            IDEAPortOptions options,
            int? overriddenTxMaxCount = default,
            int? overriddenRxMaxCount = default)
        {
            if (this._port is null)
            {
                throw new InvalidOperationException("COM port is not initialized.");
            }

            if (!this._port.IsOpen)
            {
                throw new InvalidOperationException("COM Port (" + this._port.PortName + ") is closed.");
            }

            if (payload is null)
            {
                throw new ArgumentNullException(nameof(payload));
            }


            lock (this.syncRoot)
            {
                // Done inside the lock, so another caller's options cannot change this exchange
                // midway; they stay set after return.
                this.SetIDEAPortProperties(options);

                string err = string.Empty;
                RxMssg = null;
                int bytes_rx_count = 0;

                // Bounds the copy into TxMssg; Array.Copy still throws if payload is shorter than
                // txCount.
                if (txCount > this.TxMssg.Length)
                {
                    throw new InvalidOperationException($"Tx count cannot be larger than container: Expected: < {this.TxMssg.Length}, Actual: {txCount}");
                }

                Array.Copy(payload, this.TxMssg, txCount);
                // Rewrites TxMssg in place as the full frame and updates txCount; a 3-byte payload
                // with UseAddress becomes STX, Address, 3 bytes, ETX, checksum, so txCount goes
                // from 3 to 7.
                MessageAssembler.AssembleMessage(ref this.TxMssg, ref txCount, this.UseAddress, this.Address, overriddenTxMaxCount);

                int i;
                bool tx_mssg_ack = false;
                for (i = 0; i < this.MaxRetries; i++)
                {
                    try
                    {
                        // Discarding input first keeps leftovers from a failed attempt from being
                        // read as this attempt's ACK.
                        this.FlushBuffers();


                        bool ret = this.SendData(in this.TxMssg, txCount, this.Timeout);

                        if (!ret)
                        {
                            err = "Could not send data through COM Port (" + this._port.PortName + ").";
                            continue;
                        }

                        // A NAK records an error and retries the send with the same frame still
                        // held in TxMssg.
                        ret = this.ReadACK();
                        if (!ret)
                        {
                            err = "Could not read ACK through COM Port (" + this._port.PortName + ").";
                            continue;
                        }

                        // Read after the loop when WaitAnswer is off, to tell an acknowledged send
                        // from one that never got an ACK.
                        tx_mssg_ack = ret; // Save ACK

                        if (this.WaitAnswer) // True
                        {
                            ret = this.ReadData(out RxMssg, out bytes_rx_count, this.Timeout, overriddenRxMaxCount);
                            if (!ret)
                            {
                                err = "Could not read data through COM Port (" + this._port.PortName + ").";
                                continue;

                            }
                        }

                        break;

                    }
                    catch (Exception ex)
                    {
                        // Any exception, from write timeouts to checksum errors, is kept only as
                        // text and the next attempt starts; only the last message survives.
                        err = ex.Message;
                    }
                }

                // With no answer expected nothing throws: 2 with bytes 0x30, 0x31 once an ACK
                // arrived, else 0 with RxMssg null.
                if (!this.WaitAnswer)
                {
                    if (tx_mssg_ack)
                    {
                        RxMssg = new byte[] { BOARD_READY, WRONG_MSSG };
                        return 2;
                    }

                    return 0;
                }

                // i equals MaxRetries only when no attempt reached break; with MaxRetries 0 the
                // loop never runs and this throws with an empty message.
                if (i == this.MaxRetries)
                {
                    throw new Exception(err);
                }

                // Count of data bytes between header and ETX; RxMssg itself is RX_MAX or the
                // override long.
                return bytes_rx_count;
            }
        }

        private void SetIDEAPortProperties(IDEAPortOptions options)
        {
            // Null options use UseDefaultProperties (500 ms, 100 ms, three attempts,
            // retransmission on), which differ from a new IDEAPortOptions.
            if(options is null)
            {
                this.UseDefaultProperties();
                return;
            }

            this.Timeout = options.Timeout;
            this.ACKTimeout = options.ACKTimeout;
            this.MaxRetries = options.MaxRetries;
            this.WaitAnswer = options.WaitAnswer;
            this.UseAddress = options.UseAddress;
            this.Address = options.Address;
            this.RetransmitBoardMssg = options.RetransmitBoardMssg;
            this.UseStatusByte = options.UseStatusByte;
        }

        private void UseDefaultProperties()
        {
            this.Timeout = 500;
            this.ACKTimeout = 100;
            this.MaxRetries = 3;
            this.WaitAnswer = true;
            this.UseAddress = true;
            this.Address = 0xe0;
            this.RetransmitBoardMssg = true;
            this.UseStatusByte = true;
        }

    }
}
