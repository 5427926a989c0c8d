// Stands in for the host program's runtime (namespace Mcd): the number types that Module1 uses.
namespace Mcd
{
    public struct num_val
    {
        public double rp;
        public double ip;
    }

    public struct comp
    {
        public double re;
        public double im;
    }

    public class NumVal
    {
        public num_val Data;

        public NumVal(double real, double imaginary)
        {
            Data.rp = real;
            Data.ip = imaginary;
        }

        public int IsReal
        {
            get { return Data.ip == 0.0 ? 1 : 0; }
        }

        public double asReal()
        {
            return Data.rp;
        }

        public static int asInt(object value)
        {
            return (int)System.Math.Round(((NumVal)value).Data.rp);
        }
    }
}
