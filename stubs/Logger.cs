// Stand-in for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging), which no
// registry here serves: only the member LakeTraxClient calls. It hands each entry on to
// System.Diagnostics.Trace, so the trace listeners that the program set up receive it.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message, string category)
        {
            Trace.WriteLine(message, category);
            Trace.Flush();
        }
    }
}
