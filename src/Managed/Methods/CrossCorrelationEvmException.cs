/*
 * Defines the exception raised when a cross-correlation EVM setup is refused and the messages it
 * carries; callers and tests compare those messages by exact text.
 */
using System;

namespace NationalInstruments.ReferenceDesignLibraries.Methods
{
    public class CrossCorrelationEvmException : Exception
    {
        public CrossCorrelationEvmException(string message) : base(message)
        { }
    }

    public static class ErrorStrings
    {
        public const string ChEstimationError = "Cross-correlation EVM does not support the Reference channel estimation type; use Reference and Data.";
        public const string VstError = "Cross-correlation EVM supports an NI PXIe-5831 with an NI PXIe-5644R, or two NI PXIe-5644R, and not this pair.";
    }
}
