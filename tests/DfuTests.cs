/*
 * Exercises Dfu end to end against the stub library and the pty pair. Each test gets a fresh Dfu
 * whose status, progress and log callbacks record into lists under locks, since the library calls
 * them from its own thread. The completed event is set when a status reports the job ended, and
 * started is set when progress arrives, so tests wait with a timeout instead of sleeping.
 * WriteDfuFile builds the temp file that each test downloads or inspects. Dispose exits the
 * library instance and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Melody_DFU;
using Xunit;

namespace Melody_DFU.Tests
{
    /// <summary>
    /// Runs Dfu against stubs/lib_dfu.c, downloading to the pty pair that tests/run.sh starts.
    /// </summary>
    public class DfuTests : IDisposable
    {
        private readonly List<string> log = new List<string>();
        private readonly List<int> progress = new List<int>();
        private readonly List<Tuple<string, bool>> statuses = new List<Tuple<string, bool>>();
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();
        private readonly ManualResetEventSlim started = new ManualResetEventSlim();
        /// <summary>
        /// There is one temp file per instance, and xUnit builds a new instance for each test, so
        /// tests don't share it.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        private readonly Dfu dfu;

        public DfuTests()
        {
            dfu = new Dfu(OnStatus, OnProgress, (isStatus, str) => { lock (log) log.Add(str); });
        }

        private void OnStatus(string str, bool complete)
        {
            lock (statuses)
                statuses.Add(Tuple.Create(str, complete));
            if (complete)
                completed.Set();
        }

        private void OnProgress(int percent)
        {
            lock (progress)
                progress.Add(percent);
            started.Set();
        }

        /// <summary>
        /// Writes a DFU file: the body, then the 16-byte suffix with its CRC-32.
        /// </summary>
        private byte[] WriteDfuFile(byte[] body)
        {
            byte[] image = new byte[body.Length + 16];
            body.CopyTo(image, 0);
            // The suffix fields are little-endian: device 0x0100, product 0x5678, vendor 0x1234,
            // the DFU version, the reversed "DFU" signature and a length of 16; the four CRC bytes
            // follow them.
            byte[] suffix = { 0x00, 0x01, 0x78, 0x56, 0x34, 0x12, 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 };
            suffix.CopyTo(image, body.Length);
            // Reflected CRC-32 with polynomial 0xEDB88320 and start value 0xFFFFFFFF, taken over
            // every byte but the last four and stored with no final XOR.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < image.Length - 4; i++)
            {
                crc ^= image[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320 : 0);
            }
            // BitConverter writes the CRC in the host's byte order, which is little-endian on
            // common hosts.
            BitConverter.GetBytes(crc).CopyTo(image, image.Length - 4);
            File.WriteAllBytes(file, image);
            return image;
        }

        private byte[] Firmware(int length)
        {
            byte[] body = new byte[length];
            // Seeding with the length makes the body the same on every run for a given size.
            new Random(length).NextBytes(body);
            return WriteDfuFile(body);
        }

        public void Dispose()
        {
            dfu.Dispose();
            File.Delete(file);
        }

        [Fact]
        public void GetFileInfoReadsTheSuffixAndRejectsBrokenFiles()
        {
            string info;
            byte[] image = WriteDfuFile(Encoding.ASCII.GetBytes("Test firmware 2.0\0\x01\x02"));
            Assert.True(dfu.GetFileInfo(file, out info));
            // The comment ends at its NUL, so the two bytes after it don't appear in the text.
            Assert.Equal("Comment: Test firmware 2.0\nVendor: 0x1234\nProduct: 0x5678\nDevice: 0x0100", info);

            // Flipping a CRC byte leaves the suffix intact, and the log must name a CRC failure.
            image[image.Length - 1] ^= 0xFF;
            File.WriteAllBytes(file, image);
            Assert.False(dfu.GetFileInfo(file, out info));
            Assert.Contains(log, line => line.Contains("fail_file_crc"));

            // Offset length minus 8 is the 'U' of the signature, so overwriting it must be
            // reported as a suffix failure.
            image[image.Length - 8] = (byte)'X';
            File.WriteAllBytes(file, image);
            Assert.False(dfu.GetFileInfo(file, out info));
            Assert.Contains(log, line => line.Contains("fail_file_suffix"));
        }

        [Fact]
        public void DownloadWritesTheFileToThePort()
        {
            byte[] image = Firmware(4000);
            byte[] received;
            using (SerialPort module = UartTests.OpenModule())
            {
                // The module end is opened first so that no byte is lost, and the whole file,
                // suffix included, is expected on the wire.
                Assert.True(dfu.Download(UartTests.StubPort, NativeMethods.dfu_transport.UART, file));
                received = UartTests.ReadBytes(module, image.Length);
                Assert.True(completed.Wait(5000));
            }
            Assert.Equal(image, received);
            Assert.Equal(Tuple.Create("dfu_operation_download complete", true), statuses.Last());
            Assert.Equal(100, progress.Last());
            // Sorting must not change the list, so progress never goes backward.
            Assert.Equal(progress.OrderBy(percent => percent), progress);
            dfu.Disconnect();
        }

        [Fact]
        public void AbortEndsTheDownload()
        {
            // A 64000-byte body keeps the download running long enough to abort after the first
            // progress report.
            Firmware(64000);
            Assert.True(dfu.Download(UartTests.StubPort, NativeMethods.dfu_transport.UART, file));
            Assert.True(started.Wait(5000));
            dfu.Abort();
            Assert.True(completed.Wait(5000));
            Assert.Equal(Tuple.Create("dfu_operation_download failed: aborted", true), statuses.Last());
            dfu.Disconnect();
        }

        [Fact]
        public void DownloadToAMissingPortFails()
        {
            Firmware(100);
            // The connect step fails, so Download stops there without making the later calls.
            Assert.False(dfu.Download(UartTests.MissingPort, NativeMethods.dfu_transport.UART, file));
            Assert.Contains(log, line => line.Contains("fail_com_open"));
        }
    }
}
