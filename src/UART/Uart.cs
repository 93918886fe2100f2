namespace IDEA.Comm.Uart
{
    using System;

    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using Serilog;

    /// <summary>
    ///  This class is a wrapper for the serial port class.
    ///  It is used to simplify the process of sending and receiving through UART
    /// </summary>
    public class Uart
    {
        /// <summary>
        /// Null until SetProperties runs. The parameterless constructor leaves it null, and most
        /// members dereference it without a check.
        /// </summary>
        private SerialPort _port = null!;

        public string? COMPort => this._port?.PortName;

        public int Baudrate => this._port?.BaudRate ?? 0;

        public int ReadTimeout
        {
            // Reports 1 when no port exists yet.
            get => this._port?.ReadTimeout ?? 1;
            set
            {
                if (this._port?.ReadTimeout != value)
                {
                    this._port.ReadTimeout = value;
                }
            }            
        }

        public int WriteTimeout
        {
            get => this._port?.WriteTimeout ?? 1;
            set
            {
                if (this._port?.WriteTimeout != value)
                {
                    this._port.WriteTimeout = value;
                }
            }            
        }

        /// <summary>
        /// Gets a value indicating whether the serial port is open.
        /// </summary>
        /// <value><c>true</c> if the serial port is open; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// The <see cref="IsOpen" /> property retrieves the open status of the serial port through the
        /// <see cref="SerialPort.IsOpen" /> property.
        /// </remarks>
        /// <example>
        /// This code example uses the <see cref="IsOpen" /> property to determine whether the current instance
        /// of the port is open or not.
        /// <code>
        /// using System;
        ///
        /// class SerialPortProgram
        /// {
        /// 	// Create the serial port with basic settings
        /// 	private readonly SerialPort _myPort = new (
        /// 		// Get the name of the first available serial port
        /// 		SerialPort.GetPortNames().FirstOrDefault() ?? throw new InvalidOperationException("No ports available"),
        /// 		9600,
        /// 		Parity.None,
        /// 		8,
        /// 		StopBits.One);
        ///
        /// 	static void Main(string[] args)
        /// 	{
        /// 		// Display whether the serial port is open or not
        /// 		Console.WriteLine(_myPort.IsOpen ? "Open" : "Closed");
        /// 	}
        /// }
        /// </code>
        /// </example>
        public bool IsOpen => this._port is not null && this._port.IsOpen;

        public bool IsDataAvailable => this.GetDataAvailable();

        /// <summary>
        /// SerialPort.InfiniteTimeout: a read waits until its data arrives.
        /// </summary>
        private readonly int NoReadTimeout = SerialPort.InfiniteTimeout;

        private bool GetDataAvailable()
        {
            if (this._port is null)
            {
                return false;
            }

            // A closed port reports no data instead of reaching BytesToRead.
            if (this._port is not null && !this._port.IsOpen)
            {
                return false;
            }

            return this._port.BytesToRead > 0;
        } 

        /// <summary>
        /// Init library: Select COM Port, Baudrate (bps), Parity, Delimiter ("\r\n");
        /// </summary>
        public Uart(string COMname, int baudrate, string delimiter)
        {
            // This constructor opens without running SerialPortFixer, unlike the two-argument one.
            this.SetProperties(COMname, baudrate, delimiter);
            this._port.Open();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Uart" /> class.
        /// </summary>
        /// <param name="COMname">name of the serial port to open</param>
        /// <param name="baudrate">bps</param>
        public Uart(string COMname, int baudrate)
        {
            // Runs before the port object is created and opened.
            IP5.Helpers.SerialPortFixer.Execute(COMname);
            this.SetProperties(COMname, baudrate, "\r\n");
            this._port.Open();
        }

        public Uart(
            string COMname,
            int baudrate,
            string delimiter,
            int dataBits,
            int writeTimeout,
            int readTimeout,
            int readBufferSize)
        {
            // Parity, stop bits and handshake keep the SerialPortProperties defaults.
            IP5.Models.SerialPortProperties properties = new ()
            {
                DataBits = dataBits,
                WriteTimeout = writeTimeout,
                ReadTimeout = readTimeout,
                ReadBufferSize = readBufferSize
            };

            this.SetProperties(COMname, baudrate, delimiter, properties);
            this._port.Open();
        }

        public Uart(
            string COMname,
            int baudrate,
            string delimiter,
            IP5.Models.SerialPortProperties serialPortProperties)
        {
            // This constructor does not open the port; Open must be called afterwards.
            this.SetProperties(COMname, baudrate, delimiter, serialPortProperties);
        }

        /// <summary>
        /// Leaves _port null, so SetProperties and then Open are needed before any I/O.
        /// </summary>
        public Uart()
        {
            // No members to instantiate
        }

        /// <summary>
        /// This class initializes serial port. Port is opened after SetProperties call.
        /// </summary>
        /// <param name="COMname">name of the serial port to open</param>
        /// <param name="baudrate">bps</param>
        /// <param name="delimiter">string used to determine end of line character for ReadLine method</param>
        /// <param name="properties">Additional parameters</param>
        public void SetProperties(string COMname, int baudrate, string delimiter, IP5.Models.SerialPortProperties? properties = null)
        {
            // The name must match a listed port exactly.
            if (!SerialPort.GetPortNames().Any(x => x == COMname))
            {
                throw new ArgumentException("Specified port: " + COMname + " does not exist", nameof(COMname));
            }

            properties ??= new IP5.Models.SerialPortProperties();

            // Set port properties
            try
            {
                this._port = new SerialPort(COMname, baudrate)
                {
                    DataBits = properties.DataBits,
                    WriteTimeout = properties.WriteTimeout,
                    ReadTimeout = properties.ReadTimeout,
                    Parity = properties.Parity,
                    StopBits = properties.StopBits,
                    Handshake = properties.HandShake,
                    ReadBufferSize = properties.ReadBufferSize,
                    NewLine = delimiter
                };
            }
            catch (Exception ex)
            {
                throw new Exception("Set Uart properties ex: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Clear input buffer.
        /// </summary>
        public void FlushInBuffer()
        {
            this._port.DiscardInBuffer();
        }

        /// <summary>
        /// Clear output buffer
        /// </summary>
        public void FlushOutBuffer()
        {
            this._port.DiscardOutBuffer();
        }

        /// <summary>
        /// Clear both in and out buffers.
        /// </summary>
        public void FlushBuffers()
        {
            this.FlushInBuffer();
            this.FlushOutBuffer();
        }     

        /// <summary>
        /// Read line from port
        /// </summary>
        /// <returns>Delimiter must be specified in SetProperties() call, otherwise no data/line is returned.</returns>
        public string ReadLine()
        {
            if (!this._port.IsOpen)
            {
                throw new InvalidOperationException("Port is not open.");
            }

            var origTimeout = this._port.ReadTimeout;
            try
            {
                // Pending input is discarded, so only a line arriving after this call is returned.
                // It waits with no timeout until the delimiter arrives.
                this._port.DiscardInBuffer();
                this._port.ReadTimeout = this.NoReadTimeout;
                return this._port.ReadLine();
            }
            finally
            {
                // Restores the caller's timeout even when ReadLine throws.
                this._port.ReadTimeout = origTimeout; // Make sure timeout always gets resetted.
            }
        }
        /// <summary>
        /// Unlike ReadLine(), this keeps already-buffered input. With infiniteTimeout false, the
        /// current ReadTimeout applies and a TimeoutException can escape.
        /// </summary>
        public string ReadLine(bool infiniteTimeout)
        {
            if (!this._port.IsOpen)
            {
                throw new InvalidOperationException("Port is not open.");
            }
            var origTimeout = this._port.ReadTimeout;
            try
            {
                if (infiniteTimeout)
                {
                    this._port.ReadTimeout = this.NoReadTimeout;
                }

                return this._port.ReadLine();

            }
            finally
            {
                if (infiniteTimeout)
                {
                    this._port.ReadTimeout = origTimeout;
                }
            }
        }

       

        /// <summary>
        /// Read all data in buffer.
        /// </summary>
        /// <returns>Return all available data in buffer.</returns>
        public string? ReadExisting()
        {
            if (!this._port.IsOpen)
            {
                return null;
            }

            return this._port.ReadExisting();
        }


        /// <summary>
        /// Send byte
        /// </summary>
        /// <param name="value">Byte to send. Can not be string</param>
        /// <param name="delay">Wait after sending in milliseconds (ms)</param>
        public void WriteByte(byte value, int delay)
        {
            this.WriteByte(value);
            // Blocks the calling thread for delay ms after the write.
            Thread.Sleep(delay);
        }

        /// <summary>
        /// Send byte
        /// </summary>
        /// <param name="value">Byte to send. Can not be string.</param>
        public void WriteByte(byte value)
        {
            byte[] dataBuffByte = { value };
            if (this._port.IsOpen)
            {
                this._port.Write(dataBuffByte, 0, 1);
            }
            else
            {
                throw new InvalidOperationException("Port is closed");
            }
        }

        public byte WriteReadByte(byte value)
        {
            byte[] dataBuffByte = { value };
            byte[] rxBuff = new byte[1];
            if (this._port.IsOpen)
            {
                this._port.Write(dataBuffByte, 0, 1);
                // Blocks up to ReadTimeout for the reply byte; SerialPort.Read throws
                // TimeoutException if none arrives.
                this._port.Read(rxBuff, 0, 1);
                return rxBuff[0];
            }
            else
            {
                throw new InvalidOperationException("Port is closed");
            }
        }

        /// <summary>
        /// This methods reads port until specified value is encountered.
        /// </summary>
        /// <param name="value">string or char that specifies end of the read operation</param>
        /// <returns>Read string</returns>
        public string? ReadTo(string value)
        {
            if (!this._port.IsOpen)
            {
                return null;
            }

            // Blocks until value is seen or ReadTimeout expires.
            return this._port.ReadTo(value);
        }

        /// <summary>
        /// Send string through serial port. <see cref="M:System.IO.Ports.SerialPort.Write(System.String)" />
        /// </summary>
        /// <param name="outStr">string to send</param>
        /// <returns>true - success, false - port is closed</returns>
        public bool SendString(string outStr)
        {
            // A closed port returns false without throwing. Write errors are logged and rethrown
            // wrapped.
            if(!this._port.IsOpen)
            {
                return false;
            }
            try
            {
                _port.Write(outStr);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[SendString]: {Message}", ex.Message);
                throw new Exception("[SendString]: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// There is no open check; exceptions are logged and rethrown unchanged.
        /// </summary>
        public bool SendStringSafe(string outStr)
        {            
            try
            {
                _port.Write(outStr);
                return true;
            }
            catch (TimeoutException toEx)
            {
                Log.Error(toEx, "Port {Port} timed out", this.COMPort);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Send receive unknown error");
                throw;
            }
        }

        /// <summary>
        /// Send data and read response
        /// </summary>
        /// <param name="outStr">string to send</param>
        /// <returns>Response, null if no response</returns>
        public string? SendReceiveString(string outStr)
        {
            // Every failure, timeouts included, is logged and reported as null.
            try
            {
                if (!this._port.IsOpen)
                {
                    return null;
                }

                _port.Write(outStr);
                return _port.ReadLine();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Send receive error: {Message}", ex.Message);
            }

            return null;
        }

        public string? SendReceiveStringSafe(string outStr)
        {
            
            try
            {
                _port.Write(outStr);
                return _port.ReadLine();
            }
            catch (TimeoutException toEx)
            {
                Log.Error(toEx, "Port {Port} timed out", this.COMPort);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Send receive unknown error");
                throw;
            }
        }

        public string? SendReceiveStringEx(string outStr)
        {
            // Discarding first keeps a stale line from being taken as the reply. There is no catch
            // here, because SendReceiveRetried depends on the exceptions.
            this._port.DiscardInBuffer();
            this._port.Write(outStr);
            return this._port.ReadLine();
        }

        /// <summary>
        /// Retries only on IOException. A TimeoutException is not one and escapes at once. Up to
        /// maxRetries + 1 sends happen, e.g. 4 for the default 3.
        /// </summary>
        public string? SendReceiveRetried(string outStr, int maxRetries = 3)
        {
            int cnt = maxRetries;
            string? res;
            while (true)
            { 
                try
                {
                    res = this.SendReceiveStringEx(outStr);
                    break;
                }
                catch(IOException ioe)
                {
                    if (cnt <= 0)
                    {
                        throw;
                    }

                    Log.Error(ioe, "Could nos send/receive message, retrying. {Message}", ioe.Message);
                    cnt--;
                }
            }

            return res;
        }


        /// <summary>
        /// offset is a byte, so it can only address the first 256 positions. Errors return false
        /// instead of throwing.
        /// </summary>
        public bool SendByteArray(byte[] outData, byte offset, int count)
        {
            try
            {
                if (!this._port.IsOpen)
                {
                    return false;
                }

                this._port.Write(outData, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Send byte array error. {Message}", ex.Message);
                return false;
            }
            
        }

        /// <summary>
        /// Send TX byte array and read RX byte response, in one function.
        /// <code>
        /// Sample example:
        ///     SendReceiveByteArray(txBuf, out rxBuf);
        ///     Sequence: First, the TX data is sent to serial port, then, in the same function, the Rx response is being read.
        /// </code>
        /// </summary>
        /// <param name="txBuf">Tx buffer.</param>
        /// <param name="rxBuf">Rx buffer</param>
        /// <returns>Number of read bytes, return -1 in case of error</returns>
        public int SendReceiveByteArray(byte[] txBuf, out byte[] rxBuf) => this.SendReceiveByteArray(txBuf, 0x00, out rxBuf, 0);

        /// <summary>
        /// Send TX byte array and read RX byte response. Assume that we need to read as many as specified in reception buffer (port RX buffer length)
        /// in one function.
        /// <code>
        /// Sample example:
        ///     SendReceiveByteArray(txBuf, 0, out rxBuf, 0);
        ///     Sequence: First, the TX data is sent to serial port, then, in the same function, the Rx response is being read.
        /// </code>
        /// </summary>
        /// <param name="txBuf">Tx buffer.</param>
        /// <param name="txOffset">Index at which to begin transmitting</param>
        /// <param name="rxBuf">Rx buffer</param>
        /// <param name="rxOffset">Index at which to read bytes</param>
        /// <returns>Number of read bytes, return -1 in case of error</returns>
        public int SendReceiveByteArray(byte[] txBuf, byte txOffset, out byte[] rxBuf, byte rxOffset)
        {
            rxBuf = Array.Empty<byte>();
            if (!this._port.IsOpen)
            {
                return -1;
            }

            this._port.Write(txBuf, txOffset, txBuf.Length - txOffset);
            // Sized to ReadBufferSize (4096 by default). Read returns whatever is available,
            // possibly fewer bytes, and the first rxOffset bytes stay zero.
            rxBuf = new byte[this._port.ReadBufferSize];
            return this._port.Read(rxBuf, rxOffset, this._port.ReadBufferSize - rxOffset); // Returns data received.
        }

        /// <summary>
        /// Same as above but allows user to set how many bytes to read
        /// </summary>
        /// <param name="txBuf">Tx buffer.</param>
        /// <param name="txOffset">Index at which to begin transmitting</param>
        /// <param name="rxBuf">Rx buffer</param>
        /// <param name="rxOffset">Index at which to read bytes</param>
        /// <param name="bytesToRead">Number of bytes to be read</param>
        /// <returns>Number of read bytes, return -1 in case of error</returns>
        public int SendReceiveByteArray(byte[] txBuf, byte txOffset, ref byte[] rxBuf, byte rxOffset, byte bytesToRead)
        {
            if (!this._port.IsOpen)
            {
                return -1;
            }

            this._port.Write(txBuf, txOffset, txBuf.Length - txOffset);
            // rxBuf is replaced with a new array of rxOffset + bytesToRead bytes. Read may return
            // fewer than bytesToRead.
            rxBuf = new byte[rxOffset + bytesToRead];
            return this._port.Read(rxBuf, rxOffset, bytesToRead);
        }

        /// <summary>
        /// Reads a single byte. Receives first byte from input port buffer.
        /// </summary>
        /// <returns>0 - if port is closed, otherwise first byte in buffer is returned</returns>
        public byte ReadByte()
        {
            // A received 0x00 and a closed port both return 0.
            return this._port.IsOpen ? (byte)this._port.ReadByte() : (byte)0;
        }

        /// <summary>
        /// Clear all buffers (IN, OUT) and close port. 
        /// </summary>
        public void Close()
        {
            if (this.IsOpen)
            {
                // Flushing first discards any output not yet sent.
                this.FlushBuffers();
                this._port.Close();
            }
        }

        /// <summary>
        /// Opens serial port.
        /// </summary>
        /// <param name="throwEx">if true, exception is thrown if _port is null.</param>
        public void Open(bool throwEx = false)
        {
            // With throwEx false and no port, this does nothing.
            if (this._port is null && throwEx)
            {
                throw new InvalidOperationException("Port is null, initialize before calling Open.");
            }
            else if(this._port is not null)
            {
                this._port.Open();
            }
        }

        public void Dispose()
        {
            if(this._port is not null)
            {
                if (this._port.IsOpen)
                {
                    this.FlushBuffers();
                    this._port.Close();
                }
                this._port.Dispose();
                // Clearing _port makes a second call do nothing.
                this._port = null!;
            }
        }
    }
}
