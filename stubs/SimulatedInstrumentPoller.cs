// Stand-in for the instrument plug-in's poller: simulated instruments are plugged into and pulled
// out of it, and it reports the changes it sees on each poll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// Detects the simulated instruments plugged in.
    /// </summary>
    public class SimulatedInstrumentPoller : IInstrumentPoller
    {
        private const int PollInterval = 200;
        private const string CommProtocol = "USB";

        private readonly SimulatedEngineCreator _creator;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _plugged = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _reported = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> _ignoredUntil = new Dictionary<string, DateTime>();
        private readonly Timer _timer;

        /// <summary>
        /// Creates a stopped poller; a pulled instrument's engine from the creator loses its device.
        /// </summary>
        public SimulatedInstrumentPoller(SimulatedEngineCreator creator)
        {
            _creator = creator;
            _timer = new Timer(_ => PollNow());
        }

        public event EventHandler<InstrumentInfoEventArgs> NewInstrument;

        public event EventHandler<InstrumentInfoEventArgs> LostInstrument;

        public bool Disposed { get; private set; }

        /// <summary>
        /// Plugs in an instrument of the product (e.g. "MultiskanSkyUsb").
        /// </summary>
        public void Plug(string serialNumber, string product)
        {
            lock (_lock)
            {
                _plugged[serialNumber] = product;
            }
        }

        /// <summary>
        /// Pulls out an instrument.
        /// </summary>
        public void Pull(string serialNumber)
        {
            lock (_lock)
            {
                _plugged.Remove(serialNumber);
            }

            var engine = _creator.GetEngine(serialNumber);
            if (engine != null)
            {
                engine.Plugged = false;
            }
        }

        /// <summary>
        /// Starts polling every 200 ms.
        /// </summary>
        public void Start()
        {
            _timer.Change(0, PollInterval);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Reports the instruments plugged or pulled since they were last reported. An ignored serial
        /// is not reported; when its ignore ends it is looked at anew, so one still plugged is
        /// reported again.
        /// </summary>
        public void PollNow()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var serial in _plugged.Keys.Union(_reported.Keys).ToList())
                {
                    DateTime until;
                    var ignoreEnded = _ignoredUntil.TryGetValue(serial, out until);
                    if (ignoreEnded && until > now)
                    {
                        continue;
                    }

                    _ignoredUntil.Remove(serial);
                    string product;
                    if (_plugged.TryGetValue(serial, out product))
                    {
                        if (ignoreEnded || !_reported.ContainsKey(serial))
                        {
                            _reported[serial] = product;
                            NewInstrument?.Invoke(this, new InstrumentInfoEventArgs { Instrument = CreateInfo(serial, product) });
                        }
                    }
                    else
                    {
                        product = _reported[serial];
                        _reported.Remove(serial);
                        var lost = CreateInfo(serial, product);
                        lost.State = InstrumentState.ConnectionLost;
                        LostInstrument?.Invoke(this, new InstrumentInfoEventArgs { Instrument = lost });
                    }
                }
            }
        }

        public void TemporaryIgnore(string serialNumber, int milliseconds)
        {
            lock (_lock)
            {
                _ignoredUntil[serialNumber] = DateTime.UtcNow.AddMilliseconds(milliseconds);
            }
        }

        public void Dispose()
        {
            Stop();
            _timer.Dispose();
            Disposed = true;
        }

        private static InstrumentInfo CreateInfo(string serialNumber, string product)
        {
            return new InstrumentInfo
            {
                SerialNumber = serialNumber,
                InstType = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.GetProductId(product)),
                CommProtocol = CommProtocol
            };
        }
    }
}
