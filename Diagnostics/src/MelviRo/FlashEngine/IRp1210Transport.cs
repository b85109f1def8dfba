using System.Text;
using pro_tuning.rp1210;

namespace MelviRo.FlashEngine
{
    /// <summary>One client connection to an RP1210 adapter (the members of pro_tuning's RP121032).</summary>
    public interface IRp1210Transport : IDisposable
    {
        short nClientID { get; }
        short MaxBufferSize { get; set; }
        void RP1210_ClientConnect(short id, StringBuilder protocol, int tx, int rx, short packetizing);
        RP1210_Returns RP1210_ClientDisconnect();
        RP1210_Returns RP1210_SendMessage(byte[] data, short size, short notify, short blocking);
        byte[] RP1210_ReadMessage(short blocking);
        byte[] RP1210_ReadMessage_Vin(short blocking, byte[] buffer, short size);
        void RP1210_SendCommand(RP1210_Commands command, byte[] data, short size);
    }

    /// <summary>The adapter's own driver, loaded by its RP1210 API name.</summary>
    public sealed class Rp1210DriverTransport : RP121032, IRp1210Transport
    {
        public Rp1210DriverTransport(string api) : base(api) { }
    }
}
