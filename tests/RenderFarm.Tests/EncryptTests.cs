using System.IO;
using System.Reflection;
using Xunit;

namespace RenderFarm.Tests
{
    public class EncryptTests
    {
        // Called as the native host does: the export by name, through the library's own assembly.
        private static int FENLARIAEncrypt(string xml, string output, string productId)
        {
            // Loaded by assembly name, so that assembly must be next to the tests. NonPublic lets
            // the test reach an export that is not public.
            MethodInfo export = Assembly.Load("safeprojectname").GetType("safeprojectname.UnmanagedExports")
                .GetMethod("FENLARIAEncrypt", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)export.Invoke(null, new object[] { xml, output, productId });
        }

        [Fact]
        public void WellFormedXmlIsWrittenEncryptedAndMalformedXmlWritesNothing()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string good = Path.Combine(dir, "good.bin");
            string bad = Path.Combine(dir, "bad.bin");

            Assert.Equal(0, FENLARIAEncrypt("<xprg><part id=\"1\"/></xprg>", good, "PRODUCT-1"));
            // The plain root tag must not appear in the written file.
            Assert.DoesNotContain("xprg", File.ReadAllText(good));

            Assert.NotEqual(0, FENLARIAEncrypt("<xprg><part>", bad, "PRODUCT-1"));
            // The directory is new, so any file here could only come from the call with malformed
            // XML.
            Assert.False(File.Exists(bad));
        }
    }
}
