// Stand-in for the native cross-correlation EVM IP, doing its arithmetic in managed code.
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.ReferenceDesignLibraries.Methods.Interop
{
    public static class CrossCorrelationEvmInterop
    {
        private class Session
        {
            public double AttenuatorAfterDUT_dB, ConstantMeasuredPower_dBm, CrossCorrelationSum, IdealPowerSum, MeasuredPowerSum_mW;
            public int MeasuredPowerCount;
        }

        private static Session GetSession(IntPtr handle)
        {
            return (Session)GCHandle.FromIntPtr(handle).Target;
        }

        public static void CrossCorrelationEvmIPOpen(out IntPtr handle)
        {
            handle = GCHandle.ToIntPtr(GCHandle.Alloc(new Session()));
        }

        public static void CrossCorrelationEvmIPNRSetNRConfiguration(IntPtr handle, double bandwidth, double attenuatorAfterDUT_dB)
        {
            GetSession(handle).AttenuatorAfterDUT_dB = attenuatorAfterDUT_dB;
        }

        public static void CrossCorrelationEvmIPSetMeasuredPower(IntPtr handle, double measuredPower)
        {
            GetSession(handle).ConstantMeasuredPower_dBm = measuredPower;
        }

        public static void CrossCorrelationEvmIPNRInitiateWithConstChp(IntPtr handle, int numSymbolsUsed, float[] dataConstellationsReal, float[] dataConstellationsImaginary, int iteration, int modulationType)
        {
            CrossCorrelationEvmIPNRInitiate(handle, numSymbolsUsed, dataConstellationsReal, dataConstellationsImaginary, iteration, modulationType, GetSession(handle).ConstantMeasuredPower_dBm);
        }

        public static void CrossCorrelationEvmIPNRInitiate(IntPtr handle, int numSymbolsUsed, float[] dataConstellationsReal, float[] dataConstellationsImaginary, int iteration, int modulationType, double measuredPower)
        {
            Session session = GetSession(handle);
            if (iteration == 0)
            {
                session.CrossCorrelationSum = session.IdealPowerSum = session.MeasuredPowerSum_mW = session.MeasuredPowerCount = 0;
            }
            // The arrays hold channel 0's points, then channel 1's. Each part of a pair is decided to the nearest odd level
            // of a square QAM of 2 << modulationType levels a side, at unit mean power.
            int levels = 2 << modulationType;
            double scale = Math.Sqrt((levels * levels - 1) * 2 / 3.0);
            foreach (float[] component in new[] { dataConstellationsReal, dataConstellationsImaginary })
            {
                int n = component.Length / 2;
                for (int i = 0; i < n; i++)
                {
                    double ideal = Math.Clamp(2 * Math.Floor((component[i] + component[i + n]) * scale / 4) + 1, 1 - levels, levels - 1) / scale;
                    session.CrossCorrelationSum += (component[i] - ideal) * (component[i + n] - ideal);
                    session.IdealPowerSum += ideal * ideal;
                }
            }
            session.MeasuredPowerSum_mW += Math.Pow(10, measuredPower / 10);
            session.MeasuredPowerCount++;
        }

        public static void CrossCorrelationEvmIPGetResults(IntPtr handle, out double crossCorrelationEvm_dB, out double dutOutputPower_dBm)
        {
            Session session = GetSession(handle);
            crossCorrelationEvm_dB = 10 * Math.Log10(session.CrossCorrelationSum / session.IdealPowerSum);
            dutOutputPower_dBm = 10 * Math.Log10(session.MeasuredPowerSum_mW / session.MeasuredPowerCount) + session.AttenuatorAfterDUT_dB;
        }
    }
}
