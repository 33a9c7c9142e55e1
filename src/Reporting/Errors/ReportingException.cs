using System;
using System.Runtime.CompilerServices;

namespace Reporting.Errors {
    /// <summary>
    /// Exception that carries only a plain message for reporting; it adds no fields of its own.
    /// </summary>
    class ReportingException : System.ApplicationException {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ReportingException(string message)
            : base(message) {
        }
    }
}
