using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UsageContract;

// Does the host's part for the usage plug-ins: loads every plug-in assembly in a folder with MEF,
// lists them, and runs the chosen one.
// Arguments: <plug-in folder> <plug-in GUID or name> <username> <password> [-debug]
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: PluginHost <plug-in folder> <plug-in GUID or name> <username> <password> [-debug]");
    return 2;
}

Lazy<IUsageRetriever, IDictionary<string, object>> chosen = null;
foreach (string file in Directory.GetFiles(args[0], "*.dll"))
{
    // One catalog a file, so each export is known with its assembly; no plug-in is created to list it.
    var catalog = new AssemblyCatalog(file);
    string guid = catalog.Assembly.GetCustomAttributes(typeof(GuidAttribute), false).Cast<GuidAttribute>().FirstOrDefault()?.Value;
    foreach (var export in new CompositionContainer(catalog).GetExports<IUsageRetriever, IDictionary<string, object>>())
    {
        string name = ((string[])export.Metadata["Name"])[0];
        Console.WriteLine("{0}  {1}", guid, name);
        if (string.Equals(args[1], guid, StringComparison.OrdinalIgnoreCase) || args[1] == name) chosen = export;
    }
}
if (chosen == null)
{
    Console.Error.WriteLine("No plug-in named {0} in {1}", args[1], args[0]);
    return 1;
}

UsageData data = chosen.Value.RetrieveUsage(args[2], args[3], new CancellationTokenSource(), args.Length > 4 && args[4] == "-debug");
if (data.UpdateException != null)
{
    Console.WriteLine("Error: {0}", data.UpdateException.Message);
    return 1;
}
foreach (var property in typeof(UsageData).GetProperties())
    Console.WriteLine("{0}: {1}", property.Name, property.GetValue(data));
return 0;
