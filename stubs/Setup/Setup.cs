// Stand-in of a setup package: built as setup<Version>.exe into stubs/updates/, with the
// example host's Product, so that the component finds it and starts it. It installs nothing.
using System;

namespace Calvirel.Hammer.UpdateProgram.Stubs
{
    public class Setup
    {
        public static void Main()
        {
            Console.WriteLine("setup {0} ran", typeof(Setup).Assembly.GetName().Version);
        }
    }
}
