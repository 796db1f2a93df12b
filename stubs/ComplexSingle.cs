// Stand-in for NationalInstruments.ComplexSingle of NI's Common assembly: only what this project calls.
using System.Linq;

namespace NationalInstruments
{
    public readonly struct ComplexSingle
    {
        public float Real { get; }
        public float Imaginary { get; }

        public ComplexSingle(float real, float imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        public static void DecomposeArray(ComplexSingle[] array, out float[] real, out float[] imaginary)
        {
            real = array.Select(value => value.Real).ToArray();
            imaginary = array.Select(value => value.Imaginary).ToArray();
        }
    }
}
