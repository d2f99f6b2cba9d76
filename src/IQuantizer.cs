using System.IO;

namespace BVHCompress
{
    public interface IQuantizer
    {
        /// <summary>
        /// Serialize and Deserialize must read and write the same layout
        /// </summary>
        void Serialize(Stream s);
        void Deserialize(Stream s);
        /// <summary>
        /// returns the symbol of a value
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        int Quantize(double v);
        /// <summary>
        /// returns the value of a symbol
        /// </summary>
        /// <param name="q"></param>
        /// <returns></returns>
        double Restore(int q);
    }

}
