// Stand-in for the application payload: the real application is not in this repository. It only
// reports what the host published and exits, so the host's start can be followed end to end.
using System;

namespace Desky
{
    /// <summary>
    /// The entry type and method that the host's Program names.
    /// </summary>
    public static class PayloadEntry
    {
        public static int Run(string[] args)
        {
            // The host publishes these AppContext keys (PayloadRuntimeHost's *DataKey constants)
            // before it calls this method.
            Console.WriteLine(
                $"Payload {AppContext.GetData("Quadessa.Payload.ActiveVersion")} on host {AppContext.GetData("Quadessa.Host.Version")}, {args.Length} argument(s).");
            return 0;
        }
    }
}
