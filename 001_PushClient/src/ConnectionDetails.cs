/*
 * Holds the server URI, auto-acknowledge flag and broker id that ClientConnection reads when
 * connecting.
 */
namespace Push.Client
{
    public sealed class ConnectionDetails
    {
        public string Uri { get; set; }
        public bool AutoAck { get; set; }
        public string BrokerId { get; set; }
    }
}
