/*
 * Runs a cross-correlation EVM measurement over two NR analyzers from command-line options and
 * prints the results. Main fills in default options, builds two instruments and two identically
 * configured NR signals, configures them through CrossCorrelationEvmNR, runs Measure, then prints
 * the fetched EVM and DUT output power. Measure writes synthetic constellations into both signals
 * for each iteration. In sync mode it initiates them in its own loop; in async mode a consumer
 * task dequeues result names that the loop enqueues and initiates the EVM step for each.
 */
using NationalInstruments;
using NationalInstruments.ReferenceDesignLibraries.Common;
using NationalInstruments.ReferenceDesignLibraries.Methods;
using NationalInstruments.ReferenceDesignLibraries.SA;
using NationalInstruments.RFmx.InstrMX;
using NationalInstruments.RFmx.NRMX;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>
        {
            ["--iterations"] = "10", ["--dut-evm"] = "1", ["--analyzer-evm"] = "3", ["--modulation"] = "Qam64", ["--link"] = "Uplink",
            ["--channel-estimation"] = "ReferenceAndData", ["--ch0-model"] = "NI PXIe-5831", ["--ch1-model"] = "NI PXIe-5644R",
            ["--lo-sharing"] = "Direct", ["--power"] = "-10", ["--attenuator"] = "20", ["--async"] = "false"
        };
        for (int i = 0; i < args.Length; i++)
        {
            // "--async" is a flag with no value, so it only sets "true". Every other argument
            // consumes the next one as its value, and unknown keys are stored but never read. An
            // option given last without a value makes args[++i] index past the end and throw.
            options[args[i]] = args[i] == "--async" ? "true" : args[++i];
        }
        RFmxInstrMX[] instrHandles = { new RFmxInstrMX("VST1") { InstrumentModel = options["--ch0-model"] }, new RFmxInstrMX("VST2") { InstrumentModel = options["--ch1-model"] } };
        RFmxNRMX[] nrSignals = { new RFmxNRMX(), new RFmxNRMX() };
        foreach (RFmxNRMX nrSignal in nrSignals)
        {
            nrSignal.ChannelPower_dBm = double.Parse(options["--power"]);
            // Enum.Parse is case-sensitive and throws on an unknown name; these parses run outside
            // the try, so such errors are not turned into exit code 1.
            nrSignal.LinkDirection = Enum.Parse<RFmxNRMXLinkDirection>(options["--link"]);
            nrSignal.SchDetectedModulationType = Enum.Parse<RFmxNRMXSchDetectedModulationType>(options["--modulation"]);
            nrSignal.ChannelEstimationType = Enum.Parse<RFmxNRMXModAccChannelEstimationType>(options["--channel-estimation"]);
        }
        CrossCorrelationEvmNR crossCorrelationEvm = new CrossCorrelationEvmNR();
        // Only CrossCorrelationEvmException is handled: its message goes to standard error and
        // Main exits with 1.
        try
        {
            CrossCorrelationEvmNR.ConfigureMultiInstruments(instrHandles, nrSignals, "PXI_Trig0", Enum.Parse<LocalOscillatorSharingMode>(options["--lo-sharing"]));
            crossCorrelationEvm.ConfigureNR(nrSignals, double.Parse(options["--attenuator"]));
        }
        catch (CrossCorrelationEvmException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        // The fixed seed makes the synthetic symbols and noise, and so the printed EVM, repeatable
        // from run to run.
        Measure(crossCorrelationEvm, instrHandles, nrSignals, int.Parse(options["--iterations"]), bool.Parse(options["--async"]), new Random(1), double.Parse(options["--dut-evm"]), double.Parse(options["--analyzer-evm"]));
        crossCorrelationEvm.FetchResults(out double crossCorrelationEvm_dB, out double dutOutputPower_dBm);
        // Converts the dB figure to an amplitude percentage: -40 dB gives 100 * 10^(-2) = 1.000 %,
        // which matches the default DUT EVM of 1.
        Console.WriteLine($"Cross-correlation EVM: {crossCorrelationEvm_dB:F2} dB ({100 * Math.Pow(10, crossCorrelationEvm_dB / 20):F3} %)");
        Console.WriteLine($"DUT output power: {dutOutputPower_dBm:F2} dBm");
        Console.WriteLine($"LO source: VST1 {instrHandles[0].LOSource}, VST2 {instrHandles[1].LOSource}; channel 1 trigger: {nrSignals[1].DigitalEdgeSource}");
        return 0;
    }

    // Both analyzers see the same symbols with a common DUT error, each with its own noise (EVM in percent).
    public static void Measure(CrossCorrelationEvmNR crossCorrelationEvm, RFmxInstrMX[] instrHandles, RFmxNRMX[] nrSignals, int iterations, bool initiateAsync, Random random, double dutEvm_percent, double analyzerEvm_percent)
    {
        // Depends on the enum order: Qpsk=0 gives 2 levels per axis, Qam16=1 gives 4, and Qam64=2
        // gives 8.
        int levels = 2 << (int)nrSignals[0].SchDetectedModulationType;
        // Normalizes square QAM to unit mean power. For 8 levels, sqrt(63*2/3) = sqrt(42) ≈ 6.48,
        // so the odd levels ±1 to ±7 are divided by about 6.48.
        double scale = Math.Sqrt((levels * levels - 1) * 2 / 3.0);
        // Box-Muller sample; 1 - NextDouble lies in (0, 1], so Log never sees zero. Dividing by √2
        // per axis makes the complex error RMS equal evm_percent/100 of unit power.
        Func<double, double> gaussian = evm_percent => evm_percent / 100 / Math.Sqrt(2) * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        // A capacity of 2 makes the producer block once two result-name pairs are pending, which
        // bounds how far initiation can run ahead of the consumer.
        var resultQueue = new BlockingCollection<Tuple<string, string>>(2);
        var cancellation = new CancellationTokenSource();
        Task consumer = Task.CompletedTask;
        if (initiateAsync)
        {
            // Called before the consumer starts, so it precedes every
            // DequeueResultNamesAndInitiate call.
            crossCorrelationEvm.SetMeasuredPower(nrSignals);
            consumer = Task.Run(() =>
            {
                for (int i = 0; i < iterations; i++)
                {
                    crossCorrelationEvm.DequeueResultNamesAndInitiate(nrSignals, i, resultQueue);
                }
            });
            // If the consumer faults, cancelling the token releases a producer blocked on the full
            // queue. InitiateAndEnqueueResultNames then returns true and the loop ends.
            consumer.ContinueWith(task => cancellation.Cancel(), TaskContinuationOptions.OnlyOnFaulted);
        }
        for (int i = 0; i < iterations; i++)
        {
            nrSignals[0].DataConstellation = new ComplexSingle[1000];
            nrSignals[1].DataConstellation = new ComplexSingle[1000];
            for (int k = 0; k < 1000; k++)
            {
                // 2*Next(levels)+1-levels picks an odd level; with 8 levels, Next=0 gives -7 and
                // Next=7 gives 7. The DUT error is added once here, so both channels share it.
                double real = (2 * random.Next(levels) + 1 - levels) / scale + gaussian(dutEvm_percent);
                double imaginary = (2 * random.Next(levels) + 1 - levels) / scale + gaussian(dutEvm_percent);
                foreach (RFmxNRMX nrSignal in nrSignals)
                {
                    // Each channel adds its own independent analyzer noise on top of the shared
                    // point.
                    nrSignal.DataConstellation[k] = new ComplexSingle((float)(real + gaussian(analyzerEvm_percent)), (float)(imaginary + gaussian(analyzerEvm_percent)));
                }
            }
            if (!initiateAsync)
            {
                // Channel 1 is started first; its digital edge trigger is set to a VST1 terminal,
                // so it is armed before channel 0 runs.
                nrSignals[1].Initiate("", "");
                nrSignals[0].Initiate("", "");
                crossCorrelationEvm.Initiate(nrSignals, i);
            }
            else if (CrossCorrelationEvmNR.InitiateAndEnqueueResultNames(instrHandles, nrSignals, resultQueue, i, cancellation.Token))
            {
                // An early exit still reaches consumer.Wait below, which rethrows the consumer's
                // fault.
                break;
            }
        }
        // In sync mode consumer is already completed; in async mode this waits for the last EVM
        // step and surfaces any consumer exception wrapped in an AggregateException.
        consumer.Wait();
    }
}
