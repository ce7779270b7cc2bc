// Stand-in for vcdba_sqlcli, the product's engine: it skips the passcode, prints the verb and
// arguments it was given, and exits 0.
using System;
using System.Linq;

class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("vcdba_sqlcli: " + string.Join(" ", args.Skip(1)));
        return 0;
    }
}
