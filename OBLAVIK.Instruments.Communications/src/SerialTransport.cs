namespace OBLAVIK.Instruments.Communications
{
    using System;
    using System.IO.Ports;

    /// <summary>
    /// Implementation of a serial transport.
    /// </summary>
    public class SerialTransport : ISerialTransport, IDisposable
    {
        /// <summary>
        /// Gets or sets the name of the port.
        /// </summary>
        /// <value>The name of the port.</value>
        public string PortName { get; set; }

        /// <summary>
        /// Gets or sets the serial port instance.
        /// </summary>
        /// <value>The port.</value>
        private SerialPort Port { get; set; }

        /// <summary>
        /// Gets a value indicating the number of bytes
        /// waiting to be read from the transport.
        /// </summary>
        /// <value>The incoming byte count.</value>
        public int IncomingByteCount
        {
            // Reads the count from the port object, which the constructor always creates, so this
            // getter never sees a null port.
            get
            {
                return this.Port.BytesToRead;
            }
        }

        /// <summary>
        /// Gets a or sets a value the read timeout in milliseconds.
        /// </summary>
        /// <value>The read timeout.</value>
        public int ReadTimeout
        {
            get
            {
                return this.Port.ReadTimeout;
            }

            set
            {
                this.Port.ReadTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the serial port
        /// </summary>
        /// <param name="name">port name</param>
        public SerialTransport(string name)
        {
            this.PortName = name;
            // The port is created but not opened here; Open must be called before reading or
            // writing. It is fixed at 38400 baud, 8 data bits, no parity and one stop bit.
            this.Port = new SerialPort(this.PortName, 38400, Parity.None, 8, StopBits.One);
            // Each read waits at most 2000 ms; after that SerialPort throws TimeoutException.
            this.Port.ReadTimeout = 2000;
            this.Port.WriteTimeout = 500;
            // RTS/CTS hardware flow control, so the cable and the device must carry those lines.
            this.Port.Handshake = Handshake.RequestToSend;
        }

        /// <summary>
        /// Occurs when the transport is disconnected.
        /// </summary>
        public event TransportDisconnectedEventHandler Disconnected;

        /// <summary>
        /// Closes this transport instance.
        /// </summary>
        public void Close()
        {
            this.Port.Close();
        }

        /// <summary>
        /// Determine whether the port has an open connection.
        /// </summary>
        /// <returns><c>true</c> if this instance is open; otherwise, <c>false</c>.</returns>
        public bool IsOpen()
        {
            return this.Port.IsOpen;
        }

        /// <summary>
        /// Open this transport instance.
        /// </summary>
        public void Open()
        {
            this.Port.Open();
        }

        /// <summary>
        /// Instructs the transport to read a specified number of bytes
        /// from the underlying interface into the specified buffer.
        /// </summary>
        /// <returns>The bytes.</returns>
        /// <param name="buffer">Buffer.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="length">Length.</param>
        public int ReadBytes(byte[] buffer, int offset, int length)
        {
            // Loops because SerialPort.Read can return fewer bytes than asked for; it keeps going
            // until the whole length has arrived.
            int length_left = length;
            int count = 0;
            int total_read = 0;
            do
            {
                // A timeout throws out of the loop, discarding the count of bytes already stored
                // in the buffer. With a length of zero the first pass asks for zero bytes and the
                // loop then ends.
                count = this.Port.Read(buffer, offset, length_left);
                total_read += count;
                length_left -= count;
                offset += count;
            } while (length_left > 0);

            // return the total number of bytes we actually read
            return total_read;
        }

        /// <summary>
        /// Instructs the transport to write a specified number
        /// of bytes from the specified buffer to the underlying interface.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        /// <param name="offset">Offset into buffer.</param>
        /// <param name="length">Length.</param>
        public void WriteBytes(byte[] buffer, int offset, int length)
        {
            this.Port.Write(buffer, offset, length);
        }

        /// <summary>
        /// Flushes the underlying transport stream
        /// </summary>
        public void Flush()
        {
            // Pending output is flushed first, then both driver buffers are emptied, so a later
            // read sees only data that arrives after this call.
            this.Port.BaseStream.Flush();
            this.Port.DiscardOutBuffer();
            this.Port.DiscardInBuffer();
        }

        /// <summary>
        /// Configures the transport.
        /// </summary>
        /// <param name="speed">Speed.</param>
        public void SetBaudRate(int speed)
        {
            // Can be changed while the port is open; all later traffic uses the new rate.
            this.Port.BaudRate = speed;
        }

        /// <summary>
        /// Reads the line.
        /// </summary>
        /// <returns>The line.</returns>
        public string ReadLine()
        {
            // Blocks until the port's NewLine sequence arrives or the read timeout expires.
            return this.Port.ReadLine();
        }

        /// <summary>
        /// Write specified ASCII data to the transport
        /// </summary>
        /// <param name="calRequest">Cal request.</param>
        public void Write(string calRequest)
        {
            this.Port.Write(calRequest);
        }

        /// <summary>
        /// Releases all resource used by the <see cref="SerialTransport"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the <see cref="SerialTransport"/>.
        /// Thee <see cref="Dispose"/> method leaves the <see cref="SerialTransport"/> in
        /// an unusable state. After calling <see cref="Dispose"/>, you must release all references to the <see cref="SerialTransport"/> so the
        /// garbage collector can reclaim the memory that the <see cref="SerialTransport"/> was occupying.</remarks>
        public void Dispose()
        {
            // Only closes the port; no other resource is freed here.
            if (this.Port != null)
            {
                this.Port.Close();
            }
        }
    }
}
