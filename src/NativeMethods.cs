/*
 * Imports two kernel32 clocks: the millisecond tick count since boot, and the interrupt time that
 * leaves out sleep.
 */
using System.Runtime.InteropServices;

namespace TailscalePortable {
    static class NativeMethods {
        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        public static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);
    }
}
