using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    public class Step
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        // The result steps that work on this step's output.
        public List<Step> Children { get; set; } = new List<Step>();
    }

    // Any other protocol action, e.g. shaking; it yields no data.
    public class ProtocolStep : Step
    {
    }

    public class MeasurementStep : ProtocolStep
    {
    }

    public class DispenseStep : ProtocolStep
    {
    }

    public class Protocol
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public List<Step> Steps { get; set; } = new List<Step>();
    }

    public class PlateLayout
    {
        // Well to group name, e.g. "A1" to "Blank".
        public Dictionary<string, string> Groups { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, double> Concentrations { get; set; } = new Dictionary<string, double>();
    }
}
