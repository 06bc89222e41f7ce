namespace Janus.Comms
{
    /// <summary>
    /// Models printing a debug string.
    /// </summary>
    /// <param name="str"></param>
    delegate void PrintDebug(string str);
}
