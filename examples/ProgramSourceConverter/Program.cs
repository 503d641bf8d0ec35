// Converts a native program JSON file to YAML program source, or a YAML program source file
// (any other extension) back to native program JSON.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.XAction.Source;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ProgramSourceConverter <program.json | program.yaml>");
    return 2;
}

var text = File.ReadAllText(args[0]);
try
{
    if (Path.GetExtension(args[0]).Equals(".json", StringComparison.OrdinalIgnoreCase))
    {
        Console.Write(ProgramSourceCodec.Encode(V1ProgramSourceCodec.FromNative(JObject.Parse(text))));
    }
    else
    {
        Console.WriteLine(V1ProgramSourceCodec.ToNative(ProgramSourceCodec.Decode(text)).ToString());
    }

    return 0;
}
catch (ProgramSourceException ex)
{
    Console.Error.WriteLine($"{ex.Code}: {ex.Message}");
    return 1;
}
