// Stand-in for UnmanagedExports' RGiesecke.DllExport.DllExportAttribute (not served here): it only marks the method; no native export table is made.
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName)
        {
            ExportName = exportName;
        }

        public string ExportName { get; }

        public CallingConvention CallingConvention { get; set; }
    }
}
