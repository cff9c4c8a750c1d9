/*
 * Collects every line of standard input as a signal, converts them using the type and version
 * arguments, and writes the resulting JSON.
 */
using System;
using System.Collections.Generic;
using CmCvtBinCs;

namespace CmCvtBinCsExample
{
    // Usage: CmCvtBinCsExample.exe <type> <version> < signals.txt
    public static class Program
    {
        public static void Main(string[] args)
        {
            List<string> signals = new List<string>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                signals.Add(line);
            }
            string json = "";
            // int.Parse throws FormatException on a non-numeric version, and a missing argument
            // throws before conversion.
            CvtSymbolToJson.ConvertSymbolToJson(signals, args[0], int.Parse(args[1]), ref json);
            Console.WriteLine(json);
        }
    }
}
