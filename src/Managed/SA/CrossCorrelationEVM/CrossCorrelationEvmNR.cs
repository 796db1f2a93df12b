/*
 * Runs a two-channel NR cross-correlation EVM measurement. It sets up LO sharing and triggering
 * across two analyzer instruments, starts both NR signals, and fetches a data constellation trace
 * from each. The two traces are joined end to end and passed to native interop routines keyed by
 * the inherited Handle, along with the detected modulation type. InitiateAndEnqueueResultNames and
 * DequeueResultNamesAndInitiate form a producer/consumer pair linked by a BlockingCollection of
 * result-name pairs. That consumer path sends no power, so the power has to come from
 * SetMeasuredPower. The synchronous Initiate reads channel power itself.
 */
using NationalInstruments.RFmx.InstrMX;
using NationalInstruments.RFmx.NRMX;
using NationalInstruments.ReferenceDesignLibraries.Methods;
using NationalInstruments.ReferenceDesignLibraries.Methods.Interop;
using NationalInstruments.RFmx.InstrMX.Restricted;
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading;
using NationalInstruments.RFmx.NRMX.Restricted;
using NationalInstruments.ReferenceDesignLibraries.Common;
using NationalInstruments.ModularInstruments.NIRfsa;
using NationalInstruments.ReferenceDesignLibraries;
using NationalInstruments.RFmx.NRMX.Restricted.NRUL;

namespace NationalInstruments.ReferenceDesignLibraries.SA
{
    /// <summary>
    /// Every interop call here passes Handle, which comes from the CrossCorrelationEvm base class,
    /// so the native session behind it must exist before any method is used.
    /// </summary>
    public sealed class CrossCorrelationEvmNR : CrossCorrelationEvm
    {
        public CrossCorrelationEvmNR()
        { }

        /// <summary>
        /// Measures channel power on temporary clones of both signal configurations, not on the
        /// caller's signals. The callers' measurement selections stay untouched, and their settings
        /// come along through the clone.
        /// </summary>
        public void SetMeasuredPower(RFmxNRMX[] nrSignals)
        {
            RFmxNRMX ch0Sig;
            nrSignals[0].CloneSignalConfiguration("txpSig0", out ch0Sig);
            RFmxNRMX ch1Sig;
            nrSignals[1].CloneSignalConfiguration("txpSig0", out ch1Sig);
            // Only CHP is enabled on each clone, so each Initiate runs just the channel power
            // measurement.
            ch0Sig.SelectMeasurements("", RFmxNRMXMeasurementTypes.Chp, false);
            ch1Sig.SelectMeasurements("", RFmxNRMXMeasurementTypes.Chp, false);
            // The second channel is started before the first, the same order
            // InitiateAndEnqueueResultNames uses for its triggered acquisitions.
            ch1Sig.Initiate("", "");
            ch0Sig.Initiate("", "");
            //fetch results
            double ch0MeasuredPower;
            double ch1MeasuredPower;
            ch0Sig.Chp.Results.GetTotalAggregatedPower("", out ch0MeasuredPower);
            ch1Sig.Chp.Results.GetTotalAggregatedPower("", out ch1MeasuredPower);
            // Results are cleared and the clones deleted only after both powers are read, because
            // deleting first would lose the fetched values.
            ch0Sig.ClearAllNamedResults("");
            ch1Sig.ClearAllNamedResults("");
            ch0Sig.DeleteSignalConfiguration();
            ch1Sig.DeleteSignalConfiguration();
            // The two readings are averaged arithmetically, for example -10.2 and -9.8 average to
            // -10.0. This single value is what the native side holds for later calls to the
            // ConstChp initiate.
            double measuredPower = (ch0MeasuredPower + ch1MeasuredPower) / 2;
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPSetMeasuredPower(Handle, measuredPower);
        }

        /// <summary>
        /// Only channel 0's component-carrier bandwidth and channel estimation type are read, and
        /// channel 1's settings are not checked.
        /// </summary>
        public void ConfigureNR(RFmxNRMX[] nrSignals, double attenuatorAfterDUT_dB)
        {
            double ch0bandwidth;
            nrSignals[0].ComponentCarrier.GetBandwidth("", out ch0bandwidth);
            // Check if the selected channel estimation method is supported on CrossCorrelationEvmSA.
            RFmxNRMXModAccChannelEstimationType ch0ChannelEstimationMethod;
            nrSignals[0].ModAcc.Configuration.GetChannelEstimationType("", out ch0ChannelEstimationMethod);
            // Reference channel estimation is rejected before any configuration reaches the native
            // side, so a failed check leaves the native settings unchanged.
            if (ch0ChannelEstimationMethod == RFmxNRMXModAccChannelEstimationType.Reference)
            {
                throw new CrossCorrelationEvmException(string.Format(System.Globalization.CultureInfo.CurrentCulture, ErrorStrings.ChEstimationError));
            }
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRSetNRConfiguration(Handle, ch0bandwidth, attenuatorAfterDUT_dB);
        }

        /// <summary>
        /// This is the synchronous path. CHP and ModAcc results must already exist under resultName
        /// on both signals, and the same name is used for both channels.
        /// </summary>
        public void Initiate(RFmxNRMX[] nrSignals, int iteration, string resultName = "")
        {
            double ch0measuredPower;
            double ch1measuredPower;
            nrSignals[0].Chp.Results.GetTotalAggregatedPower(resultName, out ch0measuredPower);
            nrSignals[1].Chp.Results.GetTotalAggregatedPower(resultName, out ch1measuredPower);
            // Averages the two channel powers in the same way as SetMeasuredPower, but from
            // results already stored under resultName.
            double measuredPower = (ch0measuredPower + ch1measuredPower) / 2;

            int numSymbolsUsed;
            float[] dataConstellationsReal;
            float[] dataConstellationsImaginary;
            RFmxNRMXSchDetectedModulationType modulationType;
            FetchRawConstellationTrace(nrSignals, resultName, resultName, out numSymbolsUsed, out dataConstellationsReal, out dataConstellationsImaginary, out modulationType);
            // The cast to int passes the modulation enum to native code by its underlying value.
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRInitiate(Handle, numSymbolsUsed, dataConstellationsReal, dataConstellationsImaginary, iteration, (int)modulationType, measuredPower);
        }

        // Async initiate. Pop the result names from a queue and Initiate. This is for use within measureAndInitiate.
        public void DequeueResultNamesAndInitiate(RFmxNRMX[] nrSignals, int iteration, BlockingCollection<Tuple<string, string>> resultQueue)
        {
            Tuple<string, string> namesToInitiate;
            // Blocks until the producer adds a pair. Item1 is channel 0's result name and Item2 is
            // channel 1's, matching the tuple order in InitiateAndEnqueueResultNames.
            resultQueue.TryTake(out namesToInitiate, Timeout.Infinite);

            int numSymbolsUsed;
            float[] dataConstellationsReal;
            float[] dataConstellationsImaginary;
            RFmxNRMXSchDetectedModulationType modulationType;
            FetchRawConstellationTrace(nrSignals, namesToInitiate.Item1, namesToInitiate.Item2, out numSymbolsUsed, out dataConstellationsReal, out dataConstellationsImaginary, out modulationType);
            // Unlike Initiate, this call carries no power argument, so call SetMeasuredPower
            // first.
            CrossCorrelationEvmInterop.CrossCorrelationEvmIPNRInitiateWithConstChp(Handle, numSymbolsUsed, dataConstellationsReal, dataConstellationsImaginary, iteration, (int)modulationType);
        }

        /// <summary>
        /// The LO routing depends on the paired device model that CheckDevicesModel reports. Any
        /// pairing other than the two handled cases throws before triggers are configured.
        /// </summary>
        public static void ConfigureMultiInstruments(RFmxInstrMX[] instrHandles, RFmxNRMX[] nrSignals, string digitalTriggerSource, LocalOscillatorSharingMode lOSharingMode)
        {
            // since the handles are assuming to be already created in the previous steps.
            // If they are not avaialble, error is thrown.
            // Hence it is not required to replicate the error handling code here. 
            string ch0DeviceModel;
            instrHandles[0].GetInstrumentModel("", out ch0DeviceModel);
            string ch1DeviceModel;
            instrHandles[1].GetInstrumentModel("", out ch1DeviceModel);
            PairedDeviceModel pairedDeviceModel = Utilities.CheckDevicesModel(ch0DeviceModel, ch1DeviceModel);
            if (pairedDeviceModel == PairedDeviceModel.NIPXIe5831_NIPXIe5644R)
            {
                if (lOSharingMode == LocalOscillatorSharingMode.Direct)
                {
                    // In Direct mode, channel 0 uses the shared SG/SA LO; otherwise it uses its
                    // onboard LO. For this model pair, LO export is enabled in either case.
                    instrHandles[0].SetLOSource("", "Automatic_SG_SA_Shared");
                }
                else
                {
                    instrHandles[0].SetLOSource("", "Onboard");
                }
                instrHandles[0].SetLOExportEnabled("", true);
                // Commit LO properties.
                // The commit of the Export LO property restarts the vector signal generator, 
                // so the commit has to occur before the Read properties for the signal debice.
                nrSignals[0].Commit("");
                // Read Properties
                double ch0LOActualFrequency;
                // Reads channel 0's LO2 frequency after the commit and tunes channel 1, whose LO
                // source is LO_In, to that reported value.
                instrHandles[0].GetLOFrequency("LO2", out ch0LOActualFrequency);
                // configure multi instrument export and import
                instrHandles[1].SetLOSource("", "LO_In");
                instrHandles[1].SetLOFrequency("LO2", ch0LOActualFrequency);
            }
            else if (pairedDeviceModel == PairedDeviceModel.NIPXIe5644R)
            {
                // For this pair, only Direct mode exports channel 0's LO to channel 1. Otherwise
                // both instruments run on their own onboard LOs.
                if (lOSharingMode == LocalOscillatorSharingMode.Direct)
                {
                    instrHandles[0].SetLOSource("", "Automatic_SG_SA_Shared");
                    instrHandles[0].SetLOExportEnabled("", true);
                    instrHandles[1].SetLOSource("", "LO_In");
                }
                else
                {
                    instrHandles[0].SetLOSource("", "Onboard");
                    instrHandles[1].SetLOSource("", "Onboard");
                }
            }
            else
            {
                throw new CrossCorrelationEvmException(string.Format(System.Globalization.CultureInfo.CurrentCulture, ErrorStrings.VstError));
            }

            // configure the triggers here
            nrSignals[0].ConfigureDigitalEdgeTrigger("", digitalTriggerSource, RFmxNRMXDigitalEdgeTriggerEdge.Rising, 0, true);
            // Channel 0 triggers on the caller's digital source, and this commit applies that
            // trigger before channel 0's RFSA reference trigger terminal name is read.
            nrSignals[0].Commit("");
            IntPtr ch0NiRfsaHandle;
            // A raw RFSA session handle is wrapped here only to read channel 0's reference trigger
            // terminal name. Channel 1 then triggers on that terminal, so one external edge starts
            // both acquisitions.
            instrHandles[0].DangerousGetNIRfsaHandle(out ch0NiRfsaHandle);
            NIRfsa ch0Rfsa = new NIRfsa(ch0NiRfsaHandle);
            nrSignals[1].ConfigureDigitalEdgeTrigger("", ch0Rfsa.Configuration.Triggers.ReferenceTrigger.TerminalName, RFmxNRMXDigitalEdgeTriggerEdge.Rising, 0, true);
            nrSignals[1].Commit("");
        }

        /// <summary>
        /// Returns true only when cancellation interrupts the enqueue. In that case the
        /// acquisitions are already started but not waited for. Otherwise it returns false after
        /// waiting on both instruments.
        /// </summary>
        public static bool InitiateAndEnqueueResultNames(RFmxInstrMX[] instrHandles, RFmxNRMX[] nrSignals, BlockingCollection<Tuple<string, string>> resultQueue, int iteration, CancellationToken cancellationToken)
        {
            // Create unique names to store the results, and initiate. Place the names in a queue used to fetch the results for Cross Correlation EVM.
            string ch0ResultName = RFmxNRMX.BuildResultString("ch1Result" + iteration);
            string ch1ResultName = RFmxNRMX.BuildResultString("ch2Result" + iteration);
            // Initiate both signal instances for RFmxNR, and the signal instances will begin an acquisition. 
            // Initiate the second second first since the second card requires its trigger sent after it begins its acquisition, but before the first card begins its acquisition.
            nrSignals[1].Initiate("", ch1ResultName);
            nrSignals[0].Initiate("", ch0ResultName);

            // Enqueue the names for measuring the EVM
            Tuple<string, string> concatStrings = new Tuple<string, string>(ch0ResultName, ch1ResultName);

            // Queue the strings to hand off the concatenated strings to the other thread.
            try
            {
                // With Timeout.Infinite, TryAdd blocks while a bounded collection is full. When
                // the token is cancelled it throws OperationCanceledException instead of
                // returning.
                resultQueue.TryAdd(concatStrings, Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // If cancel was requested, return from the function with an error that will propagate up to the top thread
                return true;
            }

            // Wait up to 10 seconds for the acquisitions to complete.
            instrHandles[0].WaitForAcquisitionComplete(10);
            instrHandles[1].WaitForAcquisitionComplete(10);
            return false;
        }

        // Helper function to fetch raw results from instances and send to inspection thread.
        private void FetchRawConstellationTrace(RFmxNRMX[] nrSignals, string resultName1, string resultName2, out int numSymbolsUsed, out float[] dataConstellationsReal, out float[] dataConstellationsImaginary, out RFmxNRMXSchDetectedModulationType modulationType)
        {
            // numSymbolsUsed is fixed at 1, whatever the length of the fetched traces.
            numSymbolsUsed = 1;
            double timeout;

            // The fetch timeout, modulation type and link direction come from channel 0 under
            // resultName1 only, and the timeout is applied to both channels' fetches.
            nrSignals[0].GetResultFetchTimeout(resultName1, out timeout);
            nrSignals[0].ModAcc.Results.GetSchDetectedModulationType(resultName1, out modulationType);
            RFmxNRMXLinkDirection linkDirection;
            nrSignals[0].GetLinkDirection(resultName1, out linkDirection);
            float[] tempDataConstellationsReal1, tempDataConstellationsImaginary1, tempDataConstellationsReal2, tempDataConstellationsImaginary2;
            ComplexSingle[] tempDataConstellationsArray = null;
            // An uplink link direction selects the PUSCH data constellation, and every other
            // direction selects PDSCH.
            if (linkDirection == RFmxNRMXLinkDirection.Uplink)
            {
                // The same ComplexSingle buffer is passed by ref to both fetches, and each one is
                // split into real and imaginary arrays right after its fetch.
                nrSignals[0].ModAcc.Results.FetchPuschDataConstellationTrace(resultName1, timeout, ref tempDataConstellationsArray);
                ComplexSingle.DecomposeArray(tempDataConstellationsArray, out tempDataConstellationsReal1, out tempDataConstellationsImaginary1);
                nrSignals[1].ModAcc.Results.FetchPuschDataConstellationTrace(resultName2, timeout, ref tempDataConstellationsArray);
                ComplexSingle.DecomposeArray(tempDataConstellationsArray, out tempDataConstellationsReal2, out tempDataConstellationsImaginary2);
            }
            else
            {
                nrSignals[0].ModAcc.Results.FetchPdschDataConstellationTrace(resultName1, timeout, ref tempDataConstellationsArray);
                ComplexSingle.DecomposeArray(tempDataConstellationsArray, out tempDataConstellationsReal1, out tempDataConstellationsImaginary1);
                nrSignals[1].ModAcc.Results.FetchPdschDataConstellationTrace(resultName2, timeout, ref tempDataConstellationsArray);
                ComplexSingle.DecomposeArray(tempDataConstellationsArray, out tempDataConstellationsReal2, out tempDataConstellationsImaginary2);
            }

            // Each named result is cleared once its trace is fetched, so the per-iteration names
            // from InitiateAndEnqueueResultNames do not pile up.
            nrSignals[0].ClearNamedResult(resultName1);
            nrSignals[1].ClearNamedResult(resultName2);

            // The output is sized at twice channel 0's length to leave room for an equal-length
            // channel 1 trace.
            dataConstellationsReal = new float[tempDataConstellationsReal1.Length * 2];
            dataConstellationsImaginary = new float[tempDataConstellationsImaginary1.Length * 2];

            // Channel 0's samples fill the first half of each array.
            Array.Copy(tempDataConstellationsReal1, 0, dataConstellationsReal, 0, tempDataConstellationsReal1.Length);
            Array.Copy(tempDataConstellationsImaginary1, 0, dataConstellationsImaginary, 0, tempDataConstellationsImaginary1.Length);

            // Channel 1's samples start right after channel 0's. For example, with 300 symbols per
            // channel, channel 0 fills indices 0 to 299 and channel 1 fills 300 to 599.
            Array.Copy(tempDataConstellationsReal2, 0, dataConstellationsReal, tempDataConstellationsReal1.Length, tempDataConstellationsReal2.Length);
            Array.Copy(tempDataConstellationsImaginary2, 0, dataConstellationsImaginary, tempDataConstellationsImaginary1.Length, tempDataConstellationsImaginary2.Length);
        }
    }
}
