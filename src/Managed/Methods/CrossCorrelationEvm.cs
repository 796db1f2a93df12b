/*
 * Wraps a handle to the cross-correlation EVM IP. The constructor opens the handle and Handle is
 * left to subclasses; FetchResults reads the EVM and DUT output power for that handle.
 */
using NationalInstruments.ReferenceDesignLibraries.Methods.Interop;
using System;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
    public class CrossCorrelationEvm
    {
        protected IntPtr Handle;

        public CrossCorrelationEvm()
        {
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPOpen(out Handle);
        }

        public void FetchResults(out double crossCorrelationEvm_dB, out double dutOutputPower_dBm)
        {
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPGetResults(Handle, out crossCorrelationEvm_dB, out dutOutputPower_dBm);
        }
    }
}
