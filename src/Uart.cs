using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace Melody_DFU
{
    /// <summary>
    /// Used to establish a serial connection.
    /// </summary>
    public class Uart : IDisposable
    {
        /// <summary>
        /// Shared by every instance. It is the stop flag of the reader loop, cleared by the reader
        /// itself on a match or by the writer through Abort.
        /// </summary>
        private static bool _continue;
        private bool success = false;
        /// <summary>
        /// Static, so constructing another Uart replaces the port for all instances, and disposing
        /// any instance closes it.
        /// </summary>
        private static SerialPort _serialPort;
        private LogDelegate mLog;
        string readBuffer = "NA";
        public static readonly int[] BAUDS = { 9600, 19200, 38400, 57600, 115200 };
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing, so the port is only closed once.
            if (disposed)
                return;

            if (disposing)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Constructor fot the UART class which can be used to communicate 
        /// with a COM port and establish a serial connection.
        /// </summary>
        /// <param name="log">callback function to log the message</param>
        public Uart(LogDelegate log, AvailableComPorts listPorts)
        {
            mLog = log;
            // The caller gets the current port names before any port is chosen.
            listPorts(SerialPort.GetPortNames());
            _serialPort = new SerialPort();
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            // Defaults are 9600 baud, 8 data bits, no parity, one stop bit and no handshake, with
            // "\r" as the line terminator and 500 ms timeouts. The setters below may change these
            // before a port is opened.
            _serialPort.NewLine = "\r";
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
        }

        /// <summary>
        /// Used to refresh the list of names with the available COM ports
        /// </summary>
        /// <param name="listPorts">callback function which used to populate the 
        /// list of names with the available COM ports </param>
        public void RefreshComPorts(AvailableComPorts listPorts)
        {
            listPorts(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Used in combination with serialPort.ReadExisting() to check if a
        /// response is received from the DUT. A boolean flag is set 
        /// when the desired response is matched 
        /// </summary>
        /// <param name="token">pattern matched</param>
        public void ReadFor(String token)
        {
            readBuffer = "";
            string responseMessage;
            try
            {
                // ReadExisting returns only what is already buffered and does not block. It throws
                // InvalidOperationException when the port is not open, leaving readBuffer empty.
                responseMessage = _serialPort.ReadExisting();
            }
            catch (InvalidOperationException e)
            {
                string error = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, e.ToString());
                mLog(false, error);
                return;
            }
            
            while (_continue)
            {
                // The reply is accumulated across reads, so a token split over two chunks still
                // matches.
                if (responseMessage.Contains(token))
                {
                    _continue = false;
                    readBuffer = responseMessage;
                    success = true;
                }

                try
                {
                    responseMessage += _serialPort.ReadExisting();
                }
                catch (InvalidOperationException e)
                {
                    string error = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, e.ToString());
                    mLog(false, error);
                    return;
                }
            }
            
            // Reached only when the loop ends by a match. An aborted thread never logs here.
            string logMessage = string.Format("{0} ===> ReadForAOK received {1} over UART", DateTime.Now, responseMessage);
            mLog(false, logMessage);
            
        }

        /// <summary>
        /// Parse the response received and return it in a readBuffer. Filter all 
        /// the characters so result will contain readBuffer will contain only 
        /// result of a command.
        /// </summary>
        public void ReadForResult()
        {
            readBuffer = "";
            string responseMessage;
            try
            {
                responseMessage = _serialPort.ReadExisting();
            }
            catch (InvalidOperationException e)
            {
                string error = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, e.ToString());
                mLog(false, error);
                return;
            }
            while (_continue)
            {
                // Two carriage returns in a row mark the end of a result.
                if (responseMessage.Contains("\r\r"))
                {
                    _continue = false;
                    // Strips "RA", "RX", colons, plus signs and whitespace. For example, "RA:
                    // 1234\r\r" becomes "1234".
                    readBuffer = Regex.Replace(responseMessage, "RA|RX|[:+\\s\\r]", "");
                    success = true;
                }

                responseMessage += _serialPort.ReadExisting();
            }
            string logMessage = string.Format("{0} ===> ReadForResult received {1} over UART", DateTime.Now, responseMessage);
            mLog(false, logMessage);
        }

        /// <summary>
        /// Sets the serial port name.
        /// </summary>
        public void SetPortName(string portName)
        {
            _serialPort.PortName = portName;
        }

        /// <summary>
        /// Sets the serial port baud rate.
        /// </summary>
        public void SetPortBaudRate(int portBaudRate)
        {
            _serialPort.BaudRate = portBaudRate;
        }

        /// <summary>
        /// Sets the serial port parity.
        /// </summary>
        public void SetPortParity(Parity portParity)
        {
            _serialPort.Parity = portParity;
        }

        /// <summary>
        /// Sets the serial port data bits.
        /// </summary>
        public void SetPortDataBits(int portDataBits)
        {
            _serialPort.DataBits = portDataBits;
        }

        /// <summary>
        /// Sets the serial port stop bits.
        /// </summary>
        public void SetPortStopBits(StopBits portStopBits)
        {
            _serialPort.StopBits = portStopBits;
        }

        /// <summary>
        /// Sets the serial port handshake.
        /// </summary>
        public void SetPortHandshake(Handshake portHandshake)
        {
            _serialPort.Handshake = portHandshake;
        }

        /// <summary>
        /// Encode string to ASCII
        /// </summary>
        /// <param name="str">string to bel encoded</param>
        /// <returns>string to bel encoded to ASCII</returns>
        public byte[] GetBytes(string str)
        {
            // Characters outside 7-bit ASCII become '?'.
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Encode byte to string
        /// </summary>
        /// <param name="bytes">byte that needs to be encoded</param>
        /// <returns>string that results in bytes encoding</returns>
        private string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Allows to write data to a port and wait for response as specified in the 
        /// function. After all the data received port is closed to enable
        /// other operationss
        /// </summary>
        /// <param name="data">data to be sent</param>
        /// <param name="finish_token">token to wait for response, if no response is neccesary
        /// finish_token = ""</param>
        /// <returns>false when the port fails or the finish token does not arrive</returns>
        public bool writeToUart(byte[] data, string finish_token)
        {
            string logMessage;
            try
            {   
                _serialPort.Open();
            }
            catch (Exception e)
            {
                logMessage = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, e.ToString());
                mLog(false, logMessage);
                return false;
            }

            // _continue is static and ReadFor exits at once when it is false, so it must be set
            // true before each reader thread starts.
            _continue = true;
            success = false;

            // An empty token means no reply is checked. The port just stays open for a fixed 500
            // ms after the write.
            if (finish_token != "")
            {
                // The reader starts before the write, so it is already polling when the reply
                // arrives. Join(500) allows at most 500 ms for the token. Abort then ends the loop
                // if the token never came, and the second Join waits for the thread to stop before
                // the port is closed under it.
                Thread readThread = new Thread(() => ReadFor(finish_token));
                readThread.Start();
                try
                {
                    _serialPort.Write(data, 0, data.Length);
                }
                catch (Exception e)
                {
                    readThread.Abort();
                    readThread.Join();
                    _serialPort.Close();
                    logMessage = string.Format("{0} Failed to write to COM port with {1}", DateTime.Now, e.ToString());
                    mLog(false, logMessage);
                    return false;
                }
                readThread.Join(500);
                readThread.Abort();
                readThread.Join();
            }
            else
            {
                try
                {
                    _serialPort.Write(data, 0, data.Length);
                }
                catch (Exception e)
                {
                    _serialPort.Close();
                    logMessage = string.Format("{0} Failed to write to COM port with {1}", DateTime.Now, e.ToString());
                    mLog(false, logMessage);
                    return false;
                }
                Thread.Sleep(500);
            }

            try
            {
                _serialPort.DiscardInBuffer();
                _serialPort.Close();
            }
            catch (IOException e) 
            {
                logMessage = string.Format("{0} Failed to clear the buffers on COM port with error: {1}", DateTime.Now, e.ToString());
                mLog(false, logMessage);
                _serialPort.Close();
                return false;
            }
            catch (InvalidOperationException e) 
            {
                logMessage = string.Format("{0} COM port is already closed. Error: {1}", DateTime.Now, e.ToString());
                mLog(false, logMessage);
                return false;
            }
            return finish_token == "" || success;
        }

        /// <summary>
        /// Used to write to port and readback response
        /// </summary>
        /// <param name="command">data to write out</param>
        /// <param name="finish_token">parsing response token</param>
        /// <param name="result">reaback resust</param>
        /// <returns> bool value saying is the function read back is sucessful </returns>
        public bool readFromUart(byte[] command, string finish_token, out string result)
        {
            try
            {
                _serialPort.Open();
            }
            catch (Exception e)
            {
                // Close is called even when Open failed, so the port is left closed before the
                // exception leaves.
                if (_serialPort.IsOpen)
                    _serialPort.DiscardInBuffer();
                _serialPort.Close();
                string logMessage = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, e.ToString());
                mLog(false, logMessage);
                // The failure is logged, then rethrown with the port name, so callers must catch
                // it rather than test the return value.
                throw new Exception(string.Format("Failed to open COM port {0}", _serialPort.PortName));
            }

            // success is reset here so a match from an earlier call is not returned for this
            // command. Likewise, readBuffer is cleared by ReadFor, so an unmatched reply yields
            // "".
            _continue = true;
            success = false;

            Thread readThread = new Thread(()=> ReadFor(finish_token));
            readThread.Start();
            try
            {
                _serialPort.Write(command, 0, command.Length);
            }
            catch (Exception e) 
            { 
                try
                {
                    _serialPort.DiscardInBuffer();
                }
                finally
                {
                    _serialPort.Close();
                }
                mLog(false, e.ToString());
                throw e;
            }

            readThread.Join(500);
            readThread.Abort();
            readThread.Join();
            try
            {
                _serialPort.DiscardInBuffer();
            }
            finally
            {
                _serialPort.Close();
            }
            result = readBuffer;

            return success;
        }
    }
}
