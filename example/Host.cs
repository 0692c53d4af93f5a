using System;

namespace Host
{
    /// <summary>
    /// Plays the host program's part: finds the subassembly class by its name, creates it and
    /// calls each method named on the command line, in order.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Type subassemblyType = Type.GetType("Subassembly.Kabel_einfach_V2020, Kabel_einfach_V2020", true);
            object subassembly = Activator.CreateInstance(subassemblyType);
            foreach (string methodName in args)
                subassemblyType.GetMethod(methodName).Invoke(subassembly, null);
        }
    }
}
