// Does the native host's part: loads the built safeprojectname assembly and calls its FENLARIAEncrypt export.
using System;
using System.IO;
using System.Reflection;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: EncryptXml <xml file> <output file> <product id>");
    return 2;
}

Assembly library = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "safeprojectname.dll"));
MethodInfo export = library.GetType("safeprojectname.UnmanagedExports")!
    .GetMethod("FENLARIAEncrypt", BindingFlags.NonPublic | BindingFlags.Static)!;
int status = (int)export.Invoke(null, new object[] { File.ReadAllText(args[0]), args[1], args[2] })!;
Console.WriteLine($"status: {status}");
return status;
