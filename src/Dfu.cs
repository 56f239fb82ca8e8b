using System;
using System.Text;

namespace Melody_DFU
{
    /// <summary>
    /// Drives the vendor's lib_dfu to download a firmware file to the module.
    /// </summary>
    public class Dfu : IDisposable
    {
        private IntPtr mInstance;
        /// <summary>
        /// The library keeps the callback pointer after libdfu_start returns, so the delegate is
        /// held here for as long as the instance lives.
        /// </summary>
        private NativeMethods.dfu_callback mCallback;
        private StatusDelegate mStatus;
        private ProgressDelegate mProgress;
        private LogDelegate mLog;
        private bool disposed = false;

        /// <summary>
        /// Constructor for the Dfu class, which starts an instance of the library.
        /// </summary>
        /// <param name="status">callback function to show the status of an operation</param>
        /// <param name="progress">callback function to show the download progress in percent</param>
        /// <param name="log">callback function to log the message</param>
        public Dfu(StatusDelegate status, ProgressDelegate progress, LogDelegate log)
        {
            mStatus = status;
            mProgress = progress;
            mLog = log;
            mCallback = new NativeMethods.dfu_callback(OnEvent);
            mInstance = NativeMethods.libdfu_start(mCallback);
        }

        /// <summary>
        /// Called by the library, often from its own thread, for every event it reports.
        /// </summary>
        private void OnEvent(int e, int op, int bytes_done, int bytes_total, float percent, int result)
        {
            NativeMethods.dfu_event dfuEvent = (NativeMethods.dfu_event)e;
            NativeMethods.dfu_operation operation = (NativeMethods.dfu_operation)op;
            NativeMethods.dfu_result dfuResult = (NativeMethods.dfu_result)result;

            string logMessage = string.Format("{0} ===> {1} {2} {3}/{4} bytes {5}% {6}", DateTime.Now, dfuEvent, operation, bytes_done, bytes_total, percent, dfuResult);
            mLog(false, logMessage);

            switch (dfuEvent)
            {
                case NativeMethods.dfu_event.dfu_event_in_progress:
                    mProgress((int)percent);
                    break;
                case NativeMethods.dfu_event.dfu_event_complete:
                    // The job ends when the download completes or any operation fails; the
                    // reconfigure that enters DFU mode completes before the download starts.
                    bool complete = operation == NativeMethods.dfu_operation.dfu_operation_download || dfuResult != NativeMethods.dfu_result.success;
                    if (dfuResult == NativeMethods.dfu_result.success)
                        mStatus(string.Format("{0} complete", operation), complete);
                    else
                        mStatus(string.Format("{0} failed: {1}", operation, dfuResult), complete);
                    break;
                default:
                    mStatus(string.Format("{0} {1}", dfuEvent, operation), false);
                    break;
            }
        }

        /// <summary>
        /// Logs the result of a library call and, when it failed, reports its name.
        /// </summary>
        /// <returns>true when the call succeeded</returns>
        private bool CheckResult(string call, int result)
        {
            NativeMethods.dfu_result dfuResult = (NativeMethods.dfu_result)result;
            bool succeeded = dfuResult == NativeMethods.dfu_result.success;
            string logMessage = string.Format("{0} {1} returned {2}", DateTime.Now, call, dfuResult);
            mLog(!succeeded, logMessage);
            return succeeded;
        }

        /// <summary>
        /// Connects to the module, enters DFU mode and starts the download, which goes on in the
        /// library and reports its progress and end through the callbacks.
        /// </summary>
        /// <param name="port">serial port or device path to connect to</param>
        /// <param name="transport">transport to the module</param>
        /// <param name="file">DFU file to download</param>
        /// <returns>false at the first call that fails</returns>
        internal bool Download(string port, NativeMethods.dfu_transport transport, string file)
        {
            return CheckResult("libdfu_connect", NativeMethods.libdfu_connect(mInstance, port, transport))
                && CheckResult("libdfu_enter_dfu_mode", NativeMethods.libdfu_enter_dfu_mode(mInstance))
                && CheckResult("libdfu_start_download", NativeMethods.libdfu_start_download(mInstance, file));
        }

        /// <summary>
        /// Aborts a running download.
        /// </summary>
        public void Abort()
        {
            CheckResult("libdfu_abort", NativeMethods.libdfu_abort(mInstance));
        }

        /// <summary>
        /// Disconnects from the module.
        /// </summary>
        public void Disconnect()
        {
            NativeMethods.libdfu_disconnect(mInstance);
            string logMessage = string.Format("{0} libdfu_disconnect called", DateTime.Now);
            mLog(false, logMessage);
        }

        /// <summary>
        /// Reads the comment, vendor, product and device of a DFU file.
        /// </summary>
        /// <param name="file">DFU file to read</param>
        /// <param name="info">the file's information as text</param>
        /// <returns>true when the file could be read</returns>
        public bool GetFileInfo(string file, out string info)
        {
            StringBuilder comment = new StringBuilder(256);
            UInt16 vendor = 0;
            UInt16 product = 0;
            UInt16 device = 0;

            info = "";
            if (!CheckResult("libdfu_get_file_info", NativeMethods.libdfu_get_file_info(file, comment, ref vendor, ref product, ref device)))
                return false;

            info = string.Format("Comment: {0}\nVendor: 0x{1:X4}\nProduct: 0x{2:X4}\nDevice: 0x{3:X4}", comment, vendor, product, device);
            return true;
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing, so the instance is only freed once.
            if (disposed)
                return;

            NativeMethods.libdfu_exit(mInstance);
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
