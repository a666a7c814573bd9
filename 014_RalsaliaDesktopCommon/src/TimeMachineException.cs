/*
 * Exception type raised by the time machine proxy, for example when a command times out.
 */
using System;

namespace Ralsalia.Desktop.Common {
    public class TimeMachineException : Exception{
        public TimeMachineException() {
        }

        public TimeMachineException(string message) : base(message) {
        }
    }
}
