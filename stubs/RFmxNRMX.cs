// Stand-in for NI-RFmx NR: an analyzer whose view of the signal the caller sets; Initiate keeps it under a result name.
using NationalInstruments.RFmx.NRMX;
using System;
using System.Collections.Concurrent;

namespace NationalInstruments.RFmx.NRMX
{
    public enum RFmxNRMXMeasurementTypes
    {
        Chp
    }

    public enum RFmxNRMXModAccChannelEstimationType
    {
        ReferenceAndData,
        Reference
    }

    public enum RFmxNRMXSchDetectedModulationType
    {
        Qpsk,
        Qam16,
        Qam64,
        Qam256,
        Qam1024
    }

    public enum RFmxNRMXLinkDirection
    {
        Downlink,
        Uplink
    }

    public enum RFmxNRMXDigitalEdgeTriggerEdge
    {
        Rising
    }

    public class RFmxNRMX
    {
        internal ConcurrentDictionary<string, Tuple<double, ComplexSingle[]>> NamedResults = new();
        public double Bandwidth, ChannelPower_dBm;
        public RFmxNRMXModAccChannelEstimationType ChannelEstimationType;
        public RFmxNRMXLinkDirection LinkDirection;
        public RFmxNRMXSchDetectedModulationType SchDetectedModulationType;
        public ComplexSingle[] DataConstellation;
        public string DigitalEdgeSource;

        public RFmxNRMXComponentCarrier ComponentCarrier => new(this);
        public RFmxNRMXChp Chp => new(new(this));
        public RFmxNRMXModAcc ModAcc => new(new(this), new(this));

        public static string BuildResultString(string resultName)
        {
            return "result::" + resultName;
        }

        /// <summary>
        /// Ignores its arguments, whereas RFmx enables the chosen measurements.
        /// </summary>
        public void SelectMeasurements(string selectorString, RFmxNRMXMeasurementTypes measurements, bool enableAllTraces)
        { }

        public void ConfigureDigitalEdgeTrigger(string selectorString, string digitalEdgeSource, RFmxNRMXDigitalEdgeTriggerEdge digitalEdge, double triggerDelay, bool enableTrigger)
        {
            DigitalEdgeSource = digitalEdgeSource;
        }

        /// <summary>
        /// Empty here; RFmx applies the pending configuration to the hardware.
        /// </summary>
        public void Commit(string selectorString)
        { }

        /// <summary>
        /// Acquires nothing, unlike RFmx. It stores the caller-set ChannelPower_dBm and a copy of
        /// DataConstellation under the result name, replacing any earlier entry; a null
        /// constellation is stored as null.
        /// </summary>
        public void Initiate(string selectorString, string resultName)
        {
            NamedResults[resultName] = Tuple.Create(ChannelPower_dBm, (ComplexSingle[])DataConstellation?.Clone());
        }

        public void GetResultFetchTimeout(string selectorString, out double timeout)
        {
            timeout = 10;
        }

        public void GetLinkDirection(string selectorString, out RFmxNRMXLinkDirection linkDirection)
        {
            linkDirection = LinkDirection;
        }

        public void ClearNamedResult(string selectorString)
        {
            NamedResults.TryRemove(selectorString, out _);
        }

        public void ClearAllNamedResults(string selectorString)
        {
            NamedResults.Clear();
        }

        /// <summary>
        /// Empty here; RFmx deletes the signal configuration.
        /// </summary>
        public void DeleteSignalConfiguration()
        { }

        internal RFmxNRMX Clone()
        {
            RFmxNRMX clone = (RFmxNRMX)MemberwiseClone();
            clone.NamedResults = new();
            return clone;
        }
    }

    public class RFmxNRMXComponentCarrier(RFmxNRMX signal)
    {
        public void GetBandwidth(string selectorString, out double bandwidth)
        {
            bandwidth = signal.Bandwidth;
        }
    }

    public record RFmxNRMXChp(RFmxNRMXChpResults Results);

    public class RFmxNRMXChpResults(RFmxNRMX signal)
    {
        public void GetTotalAggregatedPower(string selectorString, out double totalAggregatedPower)
        {
            totalAggregatedPower = signal.NamedResults[selectorString].Item1;
        }
    }

    public record RFmxNRMXModAcc(RFmxNRMXModAccConfiguration Configuration, RFmxNRMXModAccResults Results);

    public class RFmxNRMXModAccConfiguration(RFmxNRMX signal)
    {
        public void GetChannelEstimationType(string selectorString, out RFmxNRMXModAccChannelEstimationType channelEstimationType)
        {
            channelEstimationType = signal.ChannelEstimationType;
        }
    }

    public class RFmxNRMXModAccResults(RFmxNRMX signal)
    {
        public void GetSchDetectedModulationType(string selectorString, out RFmxNRMXSchDetectedModulationType schDetectedModulationType)
        {
            schDetectedModulationType = signal.SchDetectedModulationType;
        }

        public void FetchPdschDataConstellationTrace(string selectorString, double timeout, ref ComplexSingle[] pdschDataConstellation)
        {
            pdschDataConstellation = FetchDataConstellation(RFmxNRMXLinkDirection.Downlink, selectorString);
        }

        internal ComplexSingle[] FetchDataConstellation(RFmxNRMXLinkDirection linkDirection, string selectorString)
        {
            return signal.LinkDirection == linkDirection ? signal.NamedResults[selectorString].Item2 : throw new InvalidOperationException("No " + linkDirection + " data.");
        }
    }
}

namespace NationalInstruments.RFmx.NRMX.Restricted
{
    public static class RFmxNRMXRestricted
    {
        public static void CloneSignalConfiguration(this RFmxNRMX signal, string newSignalName, out RFmxNRMX clonedSignal)
        {
            clonedSignal = signal.Clone();
        }
    }
}

namespace NationalInstruments.RFmx.NRMX.Restricted.NRUL
{
    public static class RFmxNRMXModAccResultsRestricted
    {
        public static void FetchPuschDataConstellationTrace(this RFmxNRMXModAccResults results, string selectorString, double timeout, ref ComplexSingle[] puschDataConstellation)
        {
            puschDataConstellation = results.FetchDataConstellation(RFmxNRMXLinkDirection.Uplink, selectorString);
        }
    }
}
