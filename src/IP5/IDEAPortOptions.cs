/*
 * Holds the per-call settings that SendReceive copies onto IDEAPort before each exchange. A new
 * instance gives 1000 ms timeouts, four attempts, address 0xE0 and retransmission off, unlike the
 * null-options defaults.
 */
namespace IDEA.Comm.IP5.Models
{

    public class IDEAPortOptions
    {
        public int Timeout { get; set; }
        public int ACKTimeout { get; set; }
        public int MaxRetries { get; set; } = 4;
        public bool WaitAnswer { get; set; }
        public bool UseAddress { get; set; }
        public int Address { get; set; }
        public bool RetransmitBoardMssg { get; set; }
        public bool UseStatusByte { get; set; }

        public IDEAPortOptions()
        {
            this.Timeout = 1000;
            this.ACKTimeout = 1000;
            this.MaxRetries = 4;
            this.WaitAnswer = true;
            this.UseAddress = true;
            this.Address = 0xE0;
            this.RetransmitBoardMssg = false;
            this.UseStatusByte = true;
        }
    }

}
