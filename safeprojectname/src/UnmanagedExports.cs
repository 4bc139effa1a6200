/*
 * Exposes one native entry point that converts its three string arguments with ToUTF8 before
 * passing them to En.E.Write and returning its result as an int.
 */
using RGiesecke.DllExport;
using System.Text;
namespace safeprojectname
{
    class UnmanagedExports
    {
        static string ToUTF8(string value)
        {
            // Encodes in the default code page, then decodes those bytes as UTF-8.
            byte[] bytes = Encoding.Default.GetBytes(value);
            return Encoding.UTF8.GetString(bytes);
        }

        //FENLARIAEncrypt
        [DllExport("FENLARIAEncrypt", CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
        static int FENLARIAEncrypt(string xprgXmlString,
            string outputFullFilename,
            string productId)
        {
            return (int)En.E.Write(ToUTF8(xprgXmlString), ToUTF8(outputFullFilename), ToUTF8(productId));
        }
    }
}
