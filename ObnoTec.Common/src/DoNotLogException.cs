/*
 * Adds nothing beyond the three standard constructors; it differs from Exception only by type,
 * which catch blocks can test for.
 */
using System;

namespace ObnoTec {
    public class DoNotLogException : Exception {

        public DoNotLogException() {}

        public DoNotLogException(string message) : base(message) { }

        public DoNotLogException(string message, Exception innerException) : base(message, innerException) { }
    }
}
