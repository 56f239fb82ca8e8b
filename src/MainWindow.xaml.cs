/*
 * Wires the window's controls to a Uart for the module's serial line and a Dfu for the firmware
 * download. The constructor fills the line-setting boxes and creates both objects with this
 * window's callbacks. Log, Status and Progress queue their work onto the UI thread, because the
 * library may call them from its own thread. Connect asks the module for its version over Uart.
 * Download first sends the module into its loader over Uart, then hands the port to Dfu, and
 * Status re-enables Download once Dfu reports that the job ended. Closing the window disposes Dfu
 * before Uart.
 */
using System;
using System.IO.Ports;
using System.Windows;
using Microsoft.Win32;

namespace Melody_DFU
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private Uart mUart;
        private Dfu mDfu;

        public MainWindow()
        {
            InitializeComponent();
            baudBox.ItemsSource = Uart.BAUDS;
            baudBox.SelectedItem = 9600;
            parityBox.ItemsSource = Enum.GetValues(typeof(Parity));
            parityBox.SelectedItem = Parity.None;
            dataBitsBox.ItemsSource = new int[] { 7, 8 };
            dataBitsBox.SelectedItem = 8;
            stopBitsBox.ItemsSource = Enum.GetValues(typeof(StopBits));
            stopBitsBox.SelectedItem = StopBits.One;
            handshakeBox.ItemsSource = Enum.GetValues(typeof(Handshake));
            handshakeBox.SelectedItem = Handshake.None;
            transportBox.ItemsSource = Enum.GetValues(typeof(NativeMethods.dfu_transport));
            transportBox.SelectedItem = NativeMethods.dfu_transport.UART;

            // Uart reports the ports it finds through ListPorts, and the tests show it does so
            // already while it is being constructed.
            mUart = new Uart(Log, ListPorts);
            // The library instance started here is shared by every download for the window's
            // lifetime and is freed in OnClosed.
            mDfu = new Dfu(Status, Progress, Log);
        }

        private void ListPorts(string[] ports)
        {
            portBox.ItemsSource = ports;
        }

        /// <summary>
        /// Log, status and progress come from other threads too, so each hands its work to the
        /// UI thread.
        /// </summary>
        private void Log(bool isStatus, string str)
        {
            // BeginInvoke returns without waiting for the UI, so a caller on the library thread
            // goes on at once, and messages are appended in the order they were queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                logBox.AppendText(str + Environment.NewLine);
                logBox.ScrollToEnd();
                // Only messages flagged as status also replace the status line, such as a failed
                // library call from CheckResult or the Connect results.
                if (isStatus)
                    statusText.Text = str;
            }));
        }

        private void Status(string str, bool complete)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                statusText.Text = str;
                // Only the end of the job, meaning a finished download or any failed operation,
                // drops the connection and swaps the buttons back; other events only update the
                // text.
                if (!complete)
                    return;

                mDfu.Disconnect();
                // Disconnect reports its own status, which must not hide how the job ended.
                Dispatcher.BeginInvoke(new Action(() => statusText.Text = str));
                downloadButton.IsEnabled = true;
                abortButton.IsEnabled = false;
            }));
        }

        private void Progress(int percent)
        {
            Dispatcher.BeginInvoke(new Action(() => progressBar.Value = percent));
        }

        /// <summary>
        /// Applies the chosen line settings before a serial operation.
        /// </summary>
        private void ApplyPortSettings()
        {
            // Casting a missing selection to int or to an enum throws, and Connect_Click catches
            // that and logs it as status.
            mUart.SetPortName((string)portBox.SelectedItem);
            mUart.SetPortBaudRate((int)baudBox.SelectedItem);
            mUart.SetPortParity((Parity)parityBox.SelectedItem);
            mUart.SetPortDataBits((int)dataBitsBox.SelectedItem);
            mUart.SetPortStopBits((StopBits)stopBitsBox.SelectedItem);
            mUart.SetPortHandshake((Handshake)handshakeBox.SelectedItem);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            mUart.RefreshComPorts(ListPorts);
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            string version;
            try
            {
                ApplyPortSettings();
                // Sends VERSION with a carriage return and waits for the OK token; as the tests
                // show, the reply up to the token comes back in version, and a reply without OK
                // gives false.
                if (mUart.readFromUart(mUart.GetBytes("VERSION\r"), "OK", out version))
                    Log(true, string.Format("{0} Version: {1}", DateTime.Now, version));
                else
                    Log(true, string.Format("{0} No version reply from {1}", DateTime.Now, portBox.SelectedItem));
            }
            catch (Exception ex)
            {
                // A port that can't be opened makes readFromUart throw, with the port's name in
                // the message, and ends up here as the status line.
                Log(true, string.Format("{0} {1}", DateTime.Now, ex.Message));
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "DFU files (*.dfu)|*.dfu";
            // ShowDialog returns a nullable bool, so both a cancel and a null result leave the
            // form unchanged.
            if (dialog.ShowDialog(this) != true)
                return;

            fileBox.Text = dialog.FileName;
            string info;
            // Only a readable file logs its information; a broken one is already reported by
            // CheckResult inside GetFileInfo as a status line.
            if (mDfu.GetFileInfo(dialog.FileName, out info))
                Log(false, info);
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // With no port chosen or an empty file box, nothing is sent to the module and the
            // buttons keep their state.
            if (portBox.SelectedItem == null || fileBox.Text == "")
            {
                statusText.Text = "Choose a COM port and a DFU file first";
                return;
            }

            string port = (string)portBox.SelectedItem;
            NativeMethods.dfu_transport transport = (NativeMethods.dfu_transport)transportBox.SelectedItem;
            // Over UART the module first reboots into its DFU loader; the port is closed again
            // so the library can open it.
            if (transport == NativeMethods.dfu_transport.UART)
            {
                ApplyPortSettings();
                // The empty finish token makes writeToUart return as soon as DFU and the carriage
                // return are written, without waiting for a reply, so false here means the port
                // could not be opened.
                if (!mUart.writeToUart(mUart.GetBytes("DFU\r"), ""))
                {
                    statusText.Text = string.Format("Failed to open COM port {0}", port);
                    return;
                }
            }

            progressBar.Value = 0;
            // Download returns once the library has started the job, and the end arrives later
            // through Status. If a step fails, the connection is dropped and the buttons stay as
            // they were.
            if (!mDfu.Download(port, transport, fileBox.Text))
            {
                mDfu.Disconnect();
                return;
            }
            // Abort stays enabled until Status sees the job end and swaps the buttons back.
            downloadButton.IsEnabled = false;
            abortButton.IsEnabled = true;
        }

        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            // The abort comes back through Status as a failed download with the complete flag set,
            // which restores the buttons.
            mDfu.Abort();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing Dfu exits the library instance before the serial side is released.
            mDfu.Dispose();
            mUart.Dispose();
            base.OnClosed(e);
        }
    }
}
