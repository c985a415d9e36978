/*
 * Tick arithmetic for measuring elapsed time.
 */
namespace Melvitia.CommunicationLibrary.PhysicalLayer;

public static class Communication
{
    /// <summary>
    /// Wrapping subtraction keeps the result right across overflow of an int tick counter: now =
    /// int.MinValue+10 and then = int.MaxValue-9 give 20.
    /// </summary>
    public static int GetElapsedTime(int nowTicks, int thenTicks)
        => unchecked(nowTicks - thenTicks);
}
