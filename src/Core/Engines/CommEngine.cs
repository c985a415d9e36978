/*
 * Runs on its own thread. It polls the command queue and performs each command's exchange over a
 * TCP client cached by host and port. It then lets the command's handler run further exchanges and
 * marks the command done in every case. Clients live only in this thread's dictionary and are
 * dropped after a transport failure or a non-device-error DevCommException, so the next exchange
 * reconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols;
using Melvitia.CommunicationLibraryCommon.DeviceIdentification;
using Melvitia.Exceptions.DevComm;
using Melvitia.Threading;

namespace Melvitia.CommService.Logic.Engines;

// Takes the pushed commands in order and runs each over the device's TCP connection (one per host and port).
public class CommEngine : ThreadWrapper
{
    private readonly CmdsTable cmdsTable;
    private readonly int readTimeoutMs;
    private readonly Dictionary<(string, int), TcpClient> connections = new();

    public CommEngine(CmdsTable cmdsTable, int readTimeoutMs = 1000)
    {
        this.cmdsTable = cmdsTable;
        this.readTimeoutMs = readTimeoutMs;
    }

    protected override void Execute()
    {
        while (!Terminated)
        {
            // The 50 ms wait bounds how long an idle loop takes to notice Terminate.
            Command cmd = cmdsTable.Take(50);
            if (cmd != null)
                Run(cmd);
        }
        foreach (var client in connections.Values)
            client.Dispose();
    }

    private void Run(Command cmd)
    {
        try
        {
            // A failed exchange is recorded but does not skip the handler. An error from the
            // handler replaces the earlier one. SetDone runs in every case because both steps
            // catch all exceptions.
            if (!cmd.TightlyCoupledHandlerOnly)
                Exchange(cmd.DeviceIdent, cmd.Request, cmd.Response);
        }
        catch (Exception e)
        {
            cmd.SetError(e);
        }
        try
        {
            cmd.TightlyCoupledHandler?.Invoke(cmd, Exchange);
        }
        catch (Exception e)
        {
            cmd.SetError(e);
        }
        cmd.SetDone();
    }

    private void Exchange(DeviceIdent deviceIdent, ProtocolRequest request, ProtocolResponse response)
    {
        // A null or non-TCP connection fails with ConnectionFailed before anything is cached.
        if (deviceIdent.ConnIdent is not ConnectionIdentTcpIp tcpIp)
            throw DevCommException.Create($"No {deviceIdent.ConnIdent?.GetType().Name} connection on this machine.",
                DevCommErrorEnum.ConnectionFailed);
        var key = (tcpIp.Host, tcpIp.Port);
        try
        {
            if (!connections.TryGetValue(key, out var client))
            {
                // Stored before Connect, so a failed connect is removed and disposed by the catch
                // below.
                client = new TcpClient { ReceiveTimeout = readTimeoutMs };
                connections[key] = client;
                client.Connect(tcpIp.Host, tcpIp.Port);
            }
            NetworkStream stream = client.GetStream();
            stream.Write(Frame.Wrap(request.ToPayload()));
            response.Decode(request, Frame.Read(stream));
        }
        catch (Exception e) when (e is IOException or SocketException or DevCommException { Error: not DevCommErrorEnum.DeviceError })
        {
            // DeviceError replies propagate without reaching this block and so keep the
            // connection. I/O errors, socket errors and other DevCommExceptions drop the cached
            // client.
            connections.Remove(key, out var client);
            client?.Dispose();
            if (e is DevCommException)
                throw;
            // Only a read timeout (an IOException wrapping a TimedOut SocketException) becomes
            // TransferTimeout. A direct SocketException, including a timed-out connect, becomes
            // ConnectionFailed.
            bool timedOut = e is IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } };
            throw DevCommException.Create(e, timedOut ? DevCommErrorEnum.TransferTimeout : DevCommErrorEnum.ConnectionFailed);
        }
    }
}
