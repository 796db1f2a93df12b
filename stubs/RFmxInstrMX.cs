// Stand-in for NI-RFmx InstrMX and NI-RFSA: instruments whose model and LO state the caller sets.
using NationalInstruments.RFmx.InstrMX;
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.RFmx.InstrMX
{
    public class RFmxInstrMX(string resourceName)
    {
        public readonly string ResourceName = resourceName;
        public string InstrumentModel, LOSource;
        public bool LOExportEnabled;
        public double LOFrequency;

        /// <summary>
        /// Returns whatever InstrumentModel the caller set, whereas RFmx reports the model of the
        /// hardware itself.
        /// </summary>
        public void GetInstrumentModel(string selectorString, out string instrumentModel)
        {
            instrumentModel = InstrumentModel;
        }

        public void SetLOSource(string selectorString, string loSource)
        {
            LOSource = loSource;
        }

        public void SetLOExportEnabled(string selectorString, bool loExportEnabled)
        {
            LOExportEnabled = loExportEnabled;
        }

        public void GetLOFrequency(string selectorString, out double loFrequency)
        {
            loFrequency = LOFrequency;
        }

        public void SetLOFrequency(string selectorString, double loFrequency)
        {
            LOFrequency = loFrequency;
        }

        /// <summary>
        /// The empty body returns at once; RFmx waits up to the timeout for the acquisition to
        /// finish.
        /// </summary>
        public void WaitForAcquisitionComplete(double timeout)
        { }
    }
}

namespace NationalInstruments.RFmx.InstrMX.Restricted
{
    public static class RFmxInstrMXRestricted
    {
        public static void DangerousGetNIRfsaHandle(this RFmxInstrMX instrument, out IntPtr niRfsaHandle)
        {
            niRfsaHandle = GCHandle.ToIntPtr(GCHandle.Alloc(instrument));
        }
    }
}

namespace NationalInstruments.ModularInstruments.NIRfsa
{
    public class NIRfsa(IntPtr instrumentHandle)
    {
        public NIRfsaConfiguration Configuration => new(new(new("/" + ((RFmxInstrMX)GCHandle.FromIntPtr(instrumentHandle).Target).ResourceName + "/ai/ReferenceTrigger")));
    }

    public record NIRfsaConfiguration(NIRfsaTriggers Triggers);

    public record NIRfsaTriggers(NIRfsaReferenceTrigger ReferenceTrigger);

    public record NIRfsaReferenceTrigger(string TerminalName);
}
