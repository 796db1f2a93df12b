/*
 * Tests CrossCorrelationEvmNR against the stub instruments and signals. xUnit constructs the class
 * afresh for each test, so every test starts with new instrHandles and with nrSignals at -9 and
 * -11 dBm. The measurement test runs Program.Measure in both sync and async modes. The other tests
 * check LO and trigger setup, the refused configurations, and the cancelled path of
 * InitiateAndEnqueueResultNames.
 */
using NationalInstruments.ReferenceDesignLibraries.Common;
using NationalInstruments.ReferenceDesignLibraries.Methods;
using NationalInstruments.ReferenceDesignLibraries.SA;
using NationalInstruments.RFmx.InstrMX;
using NationalInstruments.RFmx.NRMX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

public class CrossCorrelationEvmNRTests
{
    private readonly RFmxInstrMX[] instrHandles = { new RFmxInstrMX("VST1"), new RFmxInstrMX("VST2") };
    private readonly RFmxNRMX[] nrSignals = { new RFmxNRMX { ChannelPower_dBm = -9 }, new RFmxNRMX { ChannelPower_dBm = -11 } };

    [Theory]
    [InlineData(RFmxNRMXLinkDirection.Uplink, false, "")]
    [InlineData(RFmxNRMXLinkDirection.Downlink, true, "result::ch2Result9")]
    public void MeasureGivesDutEvmAndOutputPower(RFmxNRMXLinkDirection linkDirection, bool initiateAsync, string ch1ResultName)
    {
        CrossCorrelationEvmNR crossCorrelationEvm = new CrossCorrelationEvmNR();
        nrSignals[0].LinkDirection = nrSignals[1].LinkDirection = linkDirection;
        nrSignals[0].SchDetectedModulationType = nrSignals[1].SchDetectedModulationType = RFmxNRMXSchDetectedModulationType.Qam64;
        crossCorrelationEvm.ConfigureNR(nrSignals, 20);
        Program.Measure(crossCorrelationEvm, instrHandles, nrSignals, 10, initiateAsync, new Random(2), 1, 3);
        crossCorrelationEvm.FetchResults(out double crossCorrelationEvm_dB, out double dutOutputPower_dBm);
        // 1 % DUT EVM is -40 dB. The 3 % analyzer noise is independent per channel, so it does not
        // build up in the cross products, and the band allows for random spread over 10 × 1000
        // symbols.
        Assert.InRange(crossCorrelationEvm_dB, -41, -39);
        // Since 10 = 10·log10(mean mW) + 20 dB of attenuator, the measured power comes out at -10
        // dBm, the dB midpoint of the two channels' -9 and -11 dBm.
        Assert.Equal(10, dutOutputPower_dBm, 6);
        // Channel 1's named result for the last iteration must be gone after Measure. That is ""
        // in sync mode, where Program initiates with an empty name, and the name built for
        // iteration 9 in async mode.
        Assert.Throws<KeyNotFoundException>(() => nrSignals[1].Chp.Results.GetTotalAggregatedPower(ch1ResultName, out _));
    }

    [Fact]
    public void ConfigureNRRefusesReferenceChannelEstimation()
    {
        // Setting only channel 0 to Reference is enough for ConfigureNR to refuse.
        nrSignals[0].ChannelEstimationType = RFmxNRMXModAccChannelEstimationType.Reference;
        Assert.Equal(ErrorStrings.ChEstimationError, Assert.Throws<CrossCorrelationEvmException>(() => new CrossCorrelationEvmNR().ConfigureNR(nrSignals, 20)).Message);
    }

    [Fact]
    public void ConfigureMultiInstrumentsSetsLOsAndTriggersOrRefusesOtherPairs()
    {
        instrHandles[0].InstrumentModel = "NI PXIe-5831";
        instrHandles[1].InstrumentModel = "NI PXIe-5644R";
        instrHandles[0].LOFrequency = 5.5e9;
        CrossCorrelationEvmNR.ConfigureMultiInstruments(instrHandles, nrSignals, "PXI_Trig0", LocalOscillatorSharingMode.Direct);
        Assert.Equal("Automatic_SG_SA_Shared", instrHandles[0].LOSource);
        Assert.True(instrHandles[0].LOExportEnabled);
        Assert.Equal("LO_In", instrHandles[1].LOSource);
        // With Direct sharing on a 5831/5644R pair, channel 1 takes its LO from outside at channel
        // 0's LO frequency.
        Assert.Equal(5.5e9, instrHandles[1].LOFrequency);
        Assert.Equal("PXI_Trig0", nrSignals[0].DigitalEdgeSource);
        // Channel 1 triggers from a terminal on VST1, which the stub builds as
        // "/VST1/ai/ReferenceTrigger".
        Assert.Contains("VST1", nrSignals[1].DigitalEdgeSource);
        instrHandles[0].InstrumentModel = instrHandles[1].InstrumentModel = "NI PXIe-5644R";
        CrossCorrelationEvmNR.ConfigureMultiInstruments(instrHandles, nrSignals, "PXI_Trig0", LocalOscillatorSharingMode.None);
        Assert.Equal("Onboard", instrHandles[0].LOSource);
        Assert.Equal("Onboard", instrHandles[1].LOSource);
        // Swapping the order to 5644R then 5831 is not a supported pair.
        instrHandles[1].InstrumentModel = "NI PXIe-5831";
        Assert.Equal(ErrorStrings.VstError, Assert.Throws<CrossCorrelationEvmException>(() => CrossCorrelationEvmNR.ConfigureMultiInstruments(instrHandles, nrSignals, "PXI_Trig0", LocalOscillatorSharingMode.Direct)).Message);
    }

    [Fact]
    public void InitiateAndEnqueueResultNamesReturnsTrueWhenCancelled()
    {
        var resultQueue = new BlockingCollection<Tuple<string, string>>(1);
        resultQueue.Add(Tuple.Create("", ""));
        // The queue is already full and the token already cancelled, so the call returns true
        // instead of blocking.
        Assert.True(CrossCorrelationEvmNR.InitiateAndEnqueueResultNames(instrHandles, nrSignals, resultQueue, 0, new CancellationToken(true)));
    }
}
