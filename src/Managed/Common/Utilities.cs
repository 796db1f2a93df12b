/*
 * Names the supported analyzer pairings and the LO sharing modes, and maps a pair of model strings
 * to a pairing.
 */
namespace NationalInstruments.ReferenceDesignLibraries.Common
{
    public enum PairedDeviceModel
    {
        NIPXIe5831_NIPXIe5644R,
        NIPXIe5644R,
        Unsupported
    }

    public enum LocalOscillatorSharingMode
    {
        None,
        Direct
    }

    public static class Utilities
    {
        public static PairedDeviceModel CheckDevicesModel(string ch0DeviceModel, string ch1DeviceModel)
        {
            // Matching is exact and ordered: a channel 0 5644R paired with a channel 1 5831 is
            // Unsupported.
            return (ch0DeviceModel, ch1DeviceModel) switch
            {
                ("NI PXIe-5831", "NI PXIe-5644R") => PairedDeviceModel.NIPXIe5831_NIPXIe5644R,
                ("NI PXIe-5644R", "NI PXIe-5644R") => PairedDeviceModel.NIPXIe5644R,
                _ => PairedDeviceModel.Unsupported
            };
        }
    }
}
