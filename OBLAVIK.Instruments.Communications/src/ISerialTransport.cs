/*
 * Abstracts a serial link that is opened, read and written as byte ranges or text lines, and that
 * reports buffered byte count, a read timeout and disconnection.
 */
using System;

namespace OBLAVIK.Instruments.Communications
{
    public delegate void TransportDisconnectedEventHandler(object sender, EventArgs args);

    public interface ISerialTransport
    {
        event TransportDisconnectedEventHandler Disconnected;


        void Close();

        bool IsOpen();

        void Open();

        int ReadBytes(byte[] buffer, int offset, int length);

        void WriteBytes(byte[] buffer, int offset, int length);

        void Flush();

        int IncomingByteCount { get;}
        int ReadTimeout { set; get; }


        string ReadLine();

        void Write(string calRequest);
    }
}
