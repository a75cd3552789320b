/*
 * Runs the whole patch from the config file, then waits for a key.
 */
using System;

namespace exetextpatcher
{
    class Program
    {
        static void Main(string[] args)
        {
            new ExePatcher("exepatchconfig.txt");

            Console.WriteLine("Done");
            Console.ReadKey();
        }
    }
}
