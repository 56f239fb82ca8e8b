/*
 * Tests Uart's serial round trips by playing the module on the other end of the pty pair. Often a
 * Task runs beside the call under test, so the request can be read and answered while Uart waits.
 * OpenModule and ReadBytes are shared with DfuTests, which reads downloads through them. A port
 * path with no device behind it checks the failure paths, and a file created under /dev checks
 * that a refresh rescans the ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Melody_DFU;
using Xunit;

namespace Melody_DFU.Tests
{
    /// <summary>
    /// Runs Uart against the socat pty pair that tests/run.sh starts: the program's end is
    /// StubPort, and the tests play the module on ModulePort.
    /// </summary>
    public class UartTests
    {
        internal const string StubPort = "/dev/ttyUSB-stub";
        internal const string ModulePort = "/tmp/melody-module";
        internal const string MissingPort = "/dev/ttyUSB-missing";
        private readonly List<string> log = new List<string>();

        internal static SerialPort OpenModule()
        {
            SerialPort module = new SerialPort(ModulePort);
            // Reads give up after five seconds with a timeout exception instead of hanging the
            // test run.
            module.ReadTimeout = 5000;
            module.Open();
            // Drops bytes left over from an earlier test, so each test reads only its own traffic.
            module.DiscardInBuffer();
            return module;
        }

        internal static byte[] ReadBytes(SerialPort module, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count; )
                done += module.Read(data, done, count - done);
            return data;
        }

        private Uart NewUart(string port)
        {
            // Log lines are kept for the failure test, and the port list is ignored.
            Uart uart = new Uart((isStatus, str) => log.Add(str), ports => { });
            uart.SetPortName(port);
            return uart;
        }

        [Fact]
        public void PortsAreListedAtStartAndOnRefresh()
        {
            const string later = "/dev/ttyUSB-later";
            string[] atStart = null;
            string[] refreshed = null;
            using (Uart uart = new Uart((isStatus, str) => { }, ports => atStart = ports))
            {
                // Created after the Uart is built, so only the refresh can see it.
                File.Create(later).Dispose();
                try
                {
                    uart.RefreshComPorts(ports => refreshed = ports);
                }
                finally
                {
                    // Removed even if the refresh throws, so the next run doesn't list it at
                    // start.
                    File.Delete(later);
                }
            }
            Assert.Contains(StubPort, atStart);
            Assert.DoesNotContain(later, atStart);
            Assert.Contains(later, refreshed);
        }

        [Fact]
        public async Task ReadFromUartReturnsTheReplyOnlyWhenTheTokenArrives()
        {
            using (SerialPort module = OpenModule())
            using (Uart uart = NewUart(StubPort))
            {
                string result;
                Task answer = Task.Run(() =>
                {
                    // ReadTo strips the carriage return, so the request must be exactly VERSION
                    // followed by one CR.
                    Assert.Equal("VERSION", module.ReadTo("\r"));
                    module.Write("V1.2.3\r\nOK\r\n");
                });
                Assert.True(uart.readFromUart(uart.GetBytes("VERSION\r"), "OK", out result));
                await answer;
                // The result runs from the start of the reply through the OK token.
                Assert.StartsWith("V1.2.3\r\nOK", result);

                answer = Task.Run(() =>
                {
                    module.ReadTo("\r");
                    module.Write("V1.2.3\r\nERROR\r\n");
                });
                Assert.False(uart.readFromUart(uart.GetBytes("VERSION\r"), "OK", out result));
                await answer;
                // A reply without the token yields false and an empty result.
                Assert.Equal("", result);
            }
        }

        [Fact]
        public async Task WriteToUartSendsExactlyTheBytesAndWaitsForTheToken()
        {
            using (SerialPort module = OpenModule())
            using (Uart uart = NewUart(StubPort))
            {
                // With an empty token, writeToUart returns true right after writing, without
                // waiting for a reply.
                Assert.True(uart.writeToUart(uart.GetBytes("DFU\r"), ""));
                Assert.Equal("DFU\r", Encoding.ASCII.GetString(ReadBytes(module, 4)));
                // Nothing beyond the four command bytes was sent.
                Assert.Equal(0, module.BytesToRead);

                Task answer = Task.Run(() =>
                {
                    module.ReadTo("\r");
                    module.Write("OK\r");
                });
                Assert.True(uart.writeToUart(uart.GetBytes("DFU\r"), "OK"));
                await answer;

                // The module stays silent: the finish token never arrives.
                Assert.False(uart.writeToUart(uart.GetBytes("DFU\r"), "OK"));
                // The command still went out, even though the call failed while waiting for the
                // token.
                Assert.Equal("DFU", module.ReadTo("\r"));
            }
        }

        [Fact]
        public void MissingPortFailsToOpen()
        {
            using (Uart uart = NewUart(MissingPort))
            {
                string result;
                Assert.False(uart.writeToUart(uart.GetBytes("DFU\r"), ""));
                Assert.Contains(log, line => line.Contains("Failed to open COM port"));
                // readFromUart throws here rather than returning false, and its message names the
                // port.
                Exception e = Assert.ThrowsAny<Exception>(() => uart.readFromUart(uart.GetBytes("VERSION\r"), "OK", out result));
                Assert.Contains(MissingPort, e.Message);
            }
        }
    }
}
