// Stand-in for the operator, customer and auto-connect programs, which are other programs and not
// in this repository. The build copies this one executable under each installed file name and signs
// the copies with the test certificate. It only reports that it was started, and exits at once:
// under Mono a program that kept running could not be closed by a second install.
using System;

namespace TaldeNex.Payload
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine(AppDomain.CurrentDomain.FriendlyName + " started: " + string.Join(" ", args));
            return 0;
        }
    }
}
