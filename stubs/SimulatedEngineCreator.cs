// Stand-in for the instrument plug-in's engine creator: it makes a simulated instrument for each
// serial number it is asked for and keeps the latest one of each serial.
using System.Collections.Concurrent;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// Creates simulated instruments.
    /// </summary>
    public class SimulatedEngineCreator : IEngineCreator
    {
        private readonly ConcurrentDictionary<string, SimulatedInstrument> _engines = new ConcurrentDictionary<string, SimulatedInstrument>();

        /// <summary>
        /// When true, the instruments created from now on refuse their handshake.
        /// </summary>
        public bool FailHandshake { get; set; }

        /// <summary>
        /// When true, the instruments created from now on cannot open their connection.
        /// </summary>
        public bool RefuseConnection { get; set; }

        public IExecutionEngine Create(string product, string serialNumber, string commProtocol, bool generateCommunicationsLog)
        {
            var engine = new SimulatedInstrument(product, serialNumber, commProtocol, generateCommunicationsLog) { FailHandshake = FailHandshake, Plugged = !RefuseConnection };
            _engines[serialNumber] = engine;
            return engine;
        }

        /// <summary>
        /// The latest instrument created for the serial, or null.
        /// </summary>
        public SimulatedInstrument GetEngine(string serialNumber)
        {
            SimulatedInstrument engine;
            return _engines.TryGetValue(serialNumber, out engine) ? engine : null;
        }
    }
}
