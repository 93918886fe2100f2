/*
 * Holds serial line settings that Uart.SetProperties copies onto a new SerialPort. When
 * SetProperties gets no instance, it uses the parameterless constructor's values: 8 data bits, no
 * parity, one stop bit, no handshake and 300 ms timeouts.
 */
namespace IDEA.Comm.IP5.Models
{
    using System.IO.Ports;

    /// <summary>
    /// Serial port properties container.
    /// </summary>
    public class SerialPortProperties
    {
        public int DataBits { get; set; }
        public int WriteTimeout { get; set; }
        public int ReadTimeout { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake HandShake { get; set; }
        public int ReadBufferSize { get; set; }

        /// <summary>
        /// The seven-argument Uart constructor starts from these values and overrides only data
        /// bits, timeouts and buffer size, so parity, stop bits and handshake keep these defaults.
        /// </summary>
        public SerialPortProperties()
        {
            this.DataBits = 8;
            this.WriteTimeout = 300;
            this.ReadTimeout = 300;
            this.Parity = Parity.None;
            this.StopBits = StopBits.One;
            this.HandShake = Handshake.None;
            this.ReadBufferSize = IDEAPort.TX_MAX;
        }

        /// <summary>
        /// Stores every value unchecked; SerialPort rejects invalid ones when SetProperties assigns
        /// them, and SetProperties rethrows that wrapped.
        /// </summary>
        public SerialPortProperties(int dataBits, int writeTimeout, int readTimeout, Parity parity, StopBits stopBits,
            Handshake handShake, int readBufferSize)
        {
            this.DataBits = dataBits;
            this.WriteTimeout = writeTimeout;
            this.ReadTimeout = readTimeout;
            this.Parity = parity;
            this.StopBits = stopBits;
            this.HandShake = handShake;
            this.ReadBufferSize = readBufferSize;
        }
    }
}
