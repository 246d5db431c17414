// Stand-in for the updater eSignBoxUpdate.exe, a separate program not in this repository:
// writes that it was started to eSignBoxUpdate.log beside it and ends.
using System;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eSignBoxUpdate.log"), DateTime.Now + " eSignBoxUpdate started" + Environment.NewLine);
    }
}
