/*
 * Lets a test drive the service like a console. Do queues a request line for Program.Run, which
 * runs on a background task, and then waits for the next line Run writes. The reader and writer
 * handed to Run are backed by two blocking queues, so the test thread and the service thread meet
 * only through them. Ok and Failed split each answer into operation id, status and the rest.
 * Dispose ends the input so that Run returns before the device server is stopped.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Melvitia.DeviceStandIn;
using Xunit;
using Program = Melvitia.CommService.Logic.Program;

namespace Melvitia.CommService.Tests;

// The service as the README starts it (Program.Run), fed one line at a time, against an in-process stand-in device.
public sealed class Service : IDisposable
{
    public const string CREDENTIALS = "\"SecureCommCredentials\":{\"Username\":\"admin\",\"Password\":\"secret\"}";

    private readonly BlockingCollection<string> input = new();
    private readonly BlockingCollection<string> output = new();
    private readonly DeviceServer server;
    private readonly Task run;

    /// <summary>
    /// The server starts first so its port is known for the address Run connects to. serialNumber
    /// goes to Run as the serial the device must report, and CoreRulesTests sets it to 1 to force a
    /// mismatch.
    /// </summary>
    public Service(Device device, int? serialNumber = 12345678)
    {
        server = new DeviceServer(device);
        run = Task.Run(() => Program.Run(new LineReader(input), new LineWriter(output), $"127.0.0.1:{server.Port}", serialNumber));
    }

    public string Do(string line)
    {
        input.Add(line);
        Assert.True(output.TryTake(out string answer, 30000), $"no answer to {line}");
        return answer;
    }

    public JsonElement Ok(string line)
    {
        // Splitting into at most three parts keeps the JSON intact. An answer such as 7 OK
        // followed by JSON gives 7, OK and the JSON text, since any spaces inside the JSON fall
        // into the third part.
        string[] answer = Do(line).Split(' ', 3);
        Assert.True(answer[1] == "OK", string.Join(' ', answer));
        return JsonDocument.Parse(answer[2]).RootElement;
    }

    public string Failed(string line)
    {
        string[] answer = Do(line).Split(' ', 3);
        Assert.True(answer[1] == "FAILED", string.Join(' ', answer));
        return answer[2];
    }

    public void Dispose()
    {
        // Completing the queue makes ReadLine return null once the queue is empty, which ends Run.
        // The server is stopped only after Run has finished.
        input.CompleteAdding();
        Assert.True(run.Wait(30000), "service did not end");
        server.Dispose();
    }

    private class LineReader(BlockingCollection<string> lines) : TextReader
    {
        /// <summary>
        /// A timeout of -1 waits without limit. TryTake gives false only after CompleteAdding on an
        /// empty queue, and Run reads that null as end of input.
        /// </summary>
        public override string ReadLine() => lines.TryTake(out string line, -1) ? line : null;
    }

    private class LineWriter(BlockingCollection<string> lines) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Each WriteLine call becomes one queued answer. Encoding is abstract in TextWriter and
        /// must be supplied.
        /// </summary>
        public override void WriteLine(string value) => lines.Add(value);
    }
}
