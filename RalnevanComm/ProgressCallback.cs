/*
 * Progress report whose handler can set cancel to stop the caller.
 */
namespace Ralnevan.Comm
{
    public delegate void ProgressCallback(int value, ref bool cancel);
} // Ralnevan.Comm
