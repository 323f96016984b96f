using System.Diagnostics;

namespace XenGuestAgent
{
    /// <summary>
    /// Error traces are written unless the configuration's XenGuestAgent switch is Off.
    /// </summary>
    static class TraceLevel
    {
        private static readonly TraceSwitch level = new TraceSwitch("XenGuestAgent", "Management agent traces", "Error");

        public static bool Error => level.TraceError;
    }
}
