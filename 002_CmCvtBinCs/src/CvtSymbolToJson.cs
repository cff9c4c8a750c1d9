/*
 * Builds a symbol tree from comma-separated signal descriptions and writes the program's join
 * table as indented JSON into the caller's string, returning 1. Each entry is parsed into a Signal
 * and filed by direction and signal type under the first program. A handler that answers requests
 * for System.Runtime.CompilerServices.Unsafe with the already loaded assembly is attached for the
 * conversion and detached once the JSON is produced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CmCvtBinCs
{
    public static class CvtSymbolToJson
    {
        public static int ConvertSymbolToJson(List<string> signals, string type, int version, ref string jsonSymbol)
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            XioCloudRoomSymbol xioCloudRoomSymbol = new();
            xioCloudRoomSymbol.XioCloudRoom.Symbols.ProgramID.Type = type;
            xioCloudRoomSymbol.XioCloudRoom.Symbols.ProgramID.Version = version.ToString();

            foreach (var signal in signals)
            {
                string[] parts = signal.Split(',');
                // Entries without exactly four comma-separated fields are skipped silently; for
                // example "0,1,5,Power" becomes an input digital on join 5 named "power".
                if (parts.Length == 4)
                {
                    xioCloudRoomSymbol.XioCloudRoom.Symbols.ProgramID.JoinInformation.AddSignal(new Signal(parts));
                }

            }
            var options = new JsonSerializerOptions()
            {
                WriteIndented = true
            };
            // Only ProgramID is serialized, so the JSON root holds Type, Version and
            // JoinInformation rather than the wrapping room and symbol objects.
            jsonSymbol = JsonSerializer.Serialize(xioCloudRoomSymbol.XioCloudRoom.Symbols.ProgramID,options);
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            return 1;
        }

        private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            AssemblyName assemblyName = new AssemblyName(args.Name);
            // If the assembly is System.Runtime.CompilerServices.Unsafe, manually load it
            if (assemblyName.Name == "System.Runtime.CompilerServices.Unsafe")
            {
                return typeof(Unsafe).Assembly;
            }
            return null;
        }
        
    }
}
