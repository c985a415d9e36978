/*
 * Base for a worker that runs Execute on a background thread. Terminate only sets a volatile flag
 * that Execute must poll, and Join blocks until Execute returns.
 */
using System.Threading;

namespace Melvitia.Threading;

public abstract class ThreadWrapper
{
    private Thread thread;
    private volatile bool terminated;

    public bool Terminated => terminated;
    public bool IsAlive => thread?.IsAlive == true;

    public void Start()
    {
        thread = new Thread(Execute) { IsBackground = true };
        thread.Start();
    }

    public void Terminate()
        => terminated = true;

    public void Join()
        => thread?.Join();

    protected abstract void Execute();
}
