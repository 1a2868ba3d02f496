// Stand-in for T++ (tpp.exe), the program that the updater updates and starts; not the real one.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        Console.WriteLine("{0} started in {1}", Path.GetFileName(typeof(Program).Assembly.Location), Environment.CurrentDirectory);
    }
}
