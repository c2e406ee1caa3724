/*
 * Passes the host handle to a static Open method in an assembly loaded from this assembly's own
 * folder, and returns Open's result.
 */
using System;
using System.IO;
using System.Reflection;

internal class Module
{
    public static IntPtr VstEntry(IntPtr host)
    {
        try
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string file = Path.Combine(directory, "ArkMelody.Engine.bin");

            // A missing type, file or method throws, and the cast needs Open to return an IntPtr.
            return (IntPtr)Assembly
                .LoadFrom(file)
                .GetType("ArkMelody.VstEntry", true)
                .GetMethod("Open")
                .Invoke(null, new object[] { host });
        }
        catch (Exception)
        {
            // Every failure ends here, so the host gets a zero handle.
            return IntPtr.Zero;
        }
    }
}
