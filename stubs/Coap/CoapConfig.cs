// Stands in for the CoAP library's configuration: the transmission parameters the endpoint uses.
namespace CoAP
{
    public class CoapConfig
    {
        public static CoapConfig Default { get; } = new CoapConfig();

        /// <summary>Initial retransmission time-out in milliseconds.</summary>
        public int AckTimeout { get; set; } = 2000;

        /// <summary>The initial time-out is AckTimeout times a random factor between 1 and this.</summary>
        public double AckTimeoutScale { get; set; } = 1.5;

        /// <summary>Stored only.</summary>
        public int NotificationReregistrationBackoff { get; set; } = 2000;

        /// <summary>Stored only.</summary>
        public int ObserveRefreshInterval { get; set; }
    }
}
