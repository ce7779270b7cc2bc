// Stand-in for the program that ExchangeObject.Create runs: one line on standard error, then what
// it was asked on standard output.
using System;

class Program
{
    static int Main(string[] args)
    {
        Console.Error.WriteLine("Events: ready");
        Console.WriteLine(string.Join(" ", args));
        return 0;
    }
}
