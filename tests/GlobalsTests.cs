/*
 * Checks the client's fixed service addresses and that its logging writes each message as one
 * trace line prefixed "AppLog". The logging test attaches a recording listener to the process-wide
 * trace listeners and removes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LakeTraxClient;
using Xunit;

namespace Security.Tests
{
    public class GlobalsTests
    {
        // Keeps every line written to it
        class RecordingListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message)
            {
            }
            /// <summary>
            /// Only WriteLine is recorded, so the expected lines assume each log entry arrives as a
            /// single WriteLine call.
            /// </summary>
            public override void WriteLine(string message)
            {
                Lines.Add(message);
            }
        }

        [Fact]
        public void ServiceAddresses()
        {
            Assert.Equal("http://localhost/MelnoVik/SecurityService.svc", Globals.SecurityServiceAddress);
            Assert.Equal("http://localhost/MelnoVik/TripFileUpload.svc", Globals.TripUploadServiceAddress);
            Assert.Equal("http://localhost/MelnoVik/SilverlightQueryService.svc", Globals.SilverlightQueryServiceAddress);
            Assert.Equal("http://localhost/MelnoVik/WelmelioService.svc", Globals.WelmelioServiceAddress);
        }

        [Fact]
        public void LoggingWritesUnderAppLog()
        {
            RecordingListener listener = new RecordingListener();
            Trace.Listeners.Add(listener);
            try
            {
                Exception thrown;
                // Throwing gives the exception a stack trace. The second exception is never
                // thrown, so its trace is null and the expected line ends right after "Stack
                // Trace: ".
                try
                {
                    throw new InvalidOperationException("boom");
                }
                catch (InvalidOperationException ex)
                {
                    thrown = ex;
                }
                Globals.LogClientErrorLocal(thrown);
                Globals.LogClientErrorLocal(new Exception("never thrown"));
                Globals.LogMessage("hello");
                Assert.Equal(new[] { "AppLog: Exception: boom\r\nStack Trace: " + thrown.StackTrace, "AppLog: Exception: never thrown\r\nStack Trace: ", "AppLog: hello" }, listener.Lines);
            }
            finally
            {
                // Trace.Listeners is shared by the whole process, so the listener is removed even
                // when an assertion fails.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
