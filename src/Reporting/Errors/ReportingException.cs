/*
 * Exception that only passes its message to the base class.
 */
using System;

namespace Reporting.Errors {
    class ReportingException : System.ApplicationException {
        public ReportingException(string message)
            : base(message) {
        }
    }
}
