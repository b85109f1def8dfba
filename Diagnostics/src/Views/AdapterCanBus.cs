using System;
using System.Threading;
using App.Session;
using FlashTool;
using UiText = global::Resources.UiText;

namespace Views
{
    /// <summary>
    /// The J1939 bus of the adapter chosen in the adapter menu (AdapterTools.TryReadSelectedAdapter):
    /// one RP1210 client on protocol J1939 with every frame let through, on a free tool address that
    /// it claims. Frames go out and come in through AdapterTools' send and parse helpers.
    /// </summary>
    internal sealed class AdapterCanBus : ICanBus, IDisposable
    {
        /// <summary>The RP1210 protocol string of a J1939 client (as the drivers' ini files list it).</summary>
        public const string Protocol = "J1939";
        private readonly DriverLibrary api;
        private readonly byte[] buffer = new byte[2048];
        private short client = -1;

        public string Api { get; }
        public int Device { get; }
        public byte Source { get; }

        /// <summary>Opens the adapter saved in the adapter menu; throws when none is saved or it cannot connect.</summary>
        public static AdapterCanBus OpenSelected()
        {
            if (!AdapterTools.TryReadSelectedAdapter(out string name, out int dev)) throw new InvalidOperationException(UiText.RegenNoAdapter());
            return new AdapterCanBus(name, dev);
        }

        public AdapterCanBus(string apiName, int device)
        {
            Api = apiName;
            Device = device;
            api = new DriverLibrary(apiName);
            try
            {
                if (api.ClientConnect == null || api.SendMessage == null || api.ReadMessage == null) throw new InvalidOperationException(apiName + UiText.StatusSeparator() + string.Join(UiText.StatusSeparator(), api.Missing));
                short id = api.ClientConnect(IntPtr.Zero, (short)device, Protocol, 0, 0, 0);
                if (DriverLibrary.IsOutOfRange(id)) throw new InvalidOperationException(api.GetErrorText(id));
                client = id;
                // Set_All_Filters_States_to_Pass: a client receives nothing until its filters pass.
                if (api.SendCommand != null) api.SendCommand(3, client, new byte[0], 0);
                Source = AdapterTools.FindFreeAddress(api, client, apiName);
                AdapterTools.SendAddressClaimRequests(api, client, Source, apiName);
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>Waits up to timeoutMs for the next J1939 message; false when none came.</summary>
        public bool TryReceive(out CanFrame frame, int timeoutMs)
        {
            frame = null;
            if (client < 0) return false;
            int until = Environment.TickCount + Math.Max(0, timeoutMs);
            while (true)
            {
                short n = api.ReadMessage(client, buffer, (short)buffer.Length, 0);
                if (n < 0) throw new InvalidOperationException(api.GetErrorText(n));
                if (n > 0)
                {
                    FrameRecord f = AdapterTools.ParseFrameWithClock(buffer, n, true, false, 1000, null);
                    if (f.IsValid)
                    {
                        var data = new byte[f.Len];
                        Buffer.BlockCopy(buffer, f.Off, data, 0, f.Len);
                        frame = new CanFrame { Pgn = f.ParameterGroupNumber, Source = f.SourceAddress, Destination = f.DestinationAddress, Data = data };
                        return true;
                    }
                    continue;
                }
                if (unchecked(Environment.TickCount - until) >= 0) return false;
                Thread.Sleep(2);
            }
        }

        /// <summary>Sends one message from the tool's address; throws when the adapter does not take it.</summary>
        public void Send(int pgn, int destination, byte[] data)
        {
            if (!AdapterTools.SendFrameData(api, client, pgn, (byte)destination, Source, data))
                throw new InvalidOperationException(UiText.RegenNotSent() + pgn.ToString("X4"));
        }

        /// <summary>Releases the bus: the client is closed and the driver freed. Safe to call again.</summary>
        public void Close()
        {
            if (client >= 0 && api.ClientDisconnect != null) api.ClientDisconnect(client);
            client = -1;
            api.Dispose();
        }

        public void Dispose() => Close();
    }
}
