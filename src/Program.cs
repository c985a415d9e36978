/*
 * Drives the communication engine from text lines against one TCP/IP device. Operation names are
 * mapped by reflection to concrete OpThreadBase subclasses, and optional JSON after the name is
 * read into the request type that class reports. Each operation is registered and its op thread
 * constructed, and the loop polls until the operation is done or the thread has ended. It then
 * prints OK with the JSON response or FAILED with the error, so operations run one after another.
 * At the end of input, all op threads and then the engine are terminated and joined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Melvitia.CommService.Common;
using Melvitia.CommService.Logic.Engines;
using Melvitia.CommService.Logic.OperationThreads;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.DeviceIdentification;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommService.Logic;

// The service's start: `host:port [serial number]`, then one operation a line: `<Operation> [request data as JSON]`.
public static class Program
{
    private static readonly JsonSerializerOptions JSON = new()
    {
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Each key drops one suffix, so ULoggerPingOpThread becomes ULoggerPing; two classes reducing
    /// to the same name make ToDictionary throw when Program is first used.
    /// </summary>
    private static readonly Dictionary<string, Type> OP_THREAD_TYPES = typeof(OpThreadBase).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(OpThreadBase)) && !t.IsAbstract)
        .ToDictionary(t => Regex.Replace(t.Name, "(OpThread|OpThd|Thd)$", ""));

    public static int Main(string[] args)
    {
        if (args.Length < 1 || !args[0].Contains(':'))
        {
            Console.Error.WriteLine("Usage: Melvitia.CommService.Logic host:port [serialNumber]");
            return 2;
        }
        Run(Console.In, Console.Out, args[0], args.Length > 1 ? int.Parse(args[1]) : null);
        return 0;
    }

    public static void Run(TextReader input, TextWriter output, string address, int? serialNumber)
    {
        // Everything after the last colon is the port; for example, a:b:80 gives host a:b and port
        // 80.
        int colon = address.LastIndexOf(':');
        var deviceIdent = new DeviceIdent
        {
            SerialNumber = serialNumber,
            ConnIdent = new ConnectionIdentTcpIp { Host = address[..colon], Port = int.Parse(address[(colon + 1)..]) },
        };
        var cmdsTable = new CmdsTable();
        var engine = new CommEngine(cmdsTable);
        engine.Start();
        var opThreads = new List<OpThreadBase>();

        string line;
        while ((line = input.ReadLine()) != null)
        {
            // The line is split at the first space only, so the JSON may contain spaces.
            string[] parts = line.Trim().Split(' ', 2);
            if (parts[0].Length == 0)
                continue;
            if (!OP_THREAD_TYPES.TryGetValue(parts[0], out Type opThreadType))
            {
                output.WriteLine($"Unknown operation: {parts[0]}");
                continue;
            }
            OpRequestData requestData;
            try
            {
                requestData = parts.Length < 2 ? null
                    : (OpRequestData)JsonSerializer.Deserialize(parts[1], GetOpRequestDataType(opThreadType), JSON);
            }
            catch (JsonException e)
            {
                output.WriteLine($"Bad request data: {e.Message}");
                continue;
            }

            uint operationId = Operations.Instance.Register(deviceIdent, requestData);
            // Every concrete op thread needs an (operationId, CmdsTable, DeviceIdent) constructor,
            // or Activator throws.
            var opThread = (OpThreadBase)Activator.CreateInstance(opThreadType, operationId, cmdsTable, deviceIdent);
            opThreads.Add(opThread);
            Operations.Operation op = Operations.Instance.Get(operationId);
            // Because the wait also ends on a dead thread, a thread that stops without marking the
            // operation done still ends the wait.
            while (!op.Done && opThread.IsAlive)
                Thread.Sleep(10);
            // Any recorded exception means FAILED, even if response data was set too.
            output.WriteLine(op.Exception == null
                ? $"{operationId} OK {JsonSerializer.Serialize<object>(op.ResponseData, JSON)}"
                : $"{operationId} FAILED {Describe(op.Exception)}");
        }

        foreach (var opThread in opThreads)
            opThread.Terminate();
        foreach (var opThread in opThreads)
            opThread.Join();
        engine.Terminate();
        engine.Join();
    }

    /// <summary>
    /// The non-public GetOpRequestDataType runs on an instance whose constructor never ran, so it
    /// must not rely on state set by a constructor.
    /// </summary>
    private static Type GetOpRequestDataType(Type opThreadType)
        => (Type)opThreadType.GetMethod("GetOpRequestDataType", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(RuntimeHelpers.GetUninitializedObject(opThreadType), null);

    private static string Describe(Exception e)
        => e is DevCommException dex
            ? $"{dex.Error}: {dex.Message}" + string.Concat(dex.RelatedExceptions.Select(r => $" | related: {Describe(r)}"))
            : $"{e.GetType().Name}: {e.Message}";
}
