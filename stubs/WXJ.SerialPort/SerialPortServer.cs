// Stand-in for the WXJ.SerialPort library, which cannot be had here: a serial port server with only
// the members that the configuration tool calls, handing on to System.IO.Ports.SerialPort.
namespace WXJ.SerialPort
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    public class SerialPortServer
    {
        private readonly SerialPort _Port;
        private bool _Disposed;

        public SerialPortServer(string portName, int baudRate)
        {
            _Port = new SerialPort(portName, baudRate);
            _Port.ReadTimeout = 200;
        }

        /// <summary>Each chunk of received text, decoded with the port's encoding (ASCII).</summary>
        public event Action<string> OnRevData;

        /// <summary>Raised once when the port is closed, with the reason ("" when asked to close).</summary>
        public event Action<string> OnClosed;

        /// <summary>Raised when the port is open and receiving.</summary>
        public event Action OnRunning;

        /// <summary>
        /// Opens the port and starts receiving. Throws when the port cannot be opened.
        /// </summary>
        public void Run()
        {
            _Port.Open();
            new Thread(Receive) { IsBackground = true }.Start();
            OnRunning?.Invoke();
        }

        /// <summary>
        /// Writes the text as given. False when the port is not open or the write fails.
        /// </summary>
        public bool Write(string data)
        {
            try
            {
                if (!_Port.IsOpen)
                    return false;
                _Port.Write(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the port and raises OnClosed with the reason; later calls do nothing.
        /// </summary>
        public void Dispose(string reason)
        {
            lock (this)
            {
                if (_Disposed)
                    return;
                _Disposed = true;
            }
            _Port.Close();
            OnClosed?.Invoke(reason);
        }

        private void Receive()
        {
            byte[] buffer = new byte[4096];
            while (!_Disposed)
            {
                int count;
                try
                {
                    count = _Port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    // A read error on the open port (the cable pulled) closes the server.
                    if (!_Disposed)
                        Dispose(ex.Message);
                    return;
                }
                OnRevData?.Invoke(_Port.Encoding.GetString(buffer, 0, count));
            }
        }
    }
}
