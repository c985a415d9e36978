/*
 * A thread-safe FIFO queue of commands: Push appends and wakes one waiting taker, and Take returns
 * the oldest command or null after the timeout.
 */
using System.Collections.Generic;
using System.Threading;

namespace Melvitia.CommService.Logic;

public class CmdsTable
{
    private readonly LinkedList<Command> cmds = new();

    public void Push(Command cmd)
    {
        lock (cmds)
        {
            cmds.AddLast(cmd);
            Monitor.Pulse(cmds);
        }
    }

    public void RemoveCmd(Command cmd)
    {
        lock (cmds)
            cmds.Remove(cmd);
    }

    public Command Take(int timeoutMs)
    {
        lock (cmds)
        {
            // Waits at most once; the second check returns null when the wait timed out with the
            // queue still empty.
            if (cmds.Count == 0)
                Monitor.Wait(cmds, timeoutMs);
            if (cmds.Count == 0)
                return null;
            Command cmd = cmds.First!.Value;
            cmds.RemoveFirst();
            return cmd;
        }
    }
}
