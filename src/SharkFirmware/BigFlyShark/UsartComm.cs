/*
 * Sends and receives framed packs over a serial port at 115200 8N1. SendPack opens a port on
 * demand through OpenPort, which starts a background reader for that port. The reader syncs on
 * 0xA5, checks the length and sum, and hands cmd, len and data on through RaiseReceiveEvent, which
 * posts to the context captured when the object was built, or calls directly when there was none.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace BigFlyShark
{
    // A frame is 0xA5, cmd, len (the data's length + 2), the data and the low byte of the sum of cmd, len and the data.
    public class UsartComm
    {
        public delegate void Event_ReceiveEvent(byte[] rbuf, int dlen);
        public event Event_ReceiveEvent ReceiveEvent;

        public string PortName = "";
        private SerialPort mPort;
        private SynchronizationContext mContext = SynchronizationContext.Current;

        public void SendPack(byte cmd, ref byte[] data, int len)
        {
            if (!OpenPort())
                return;
            byte[] frame = new byte[len + 4];
            frame[0] = 0xA5;
            frame[1] = cmd;
            // The length byte counts cmd and len as well, e.g. 1 data byte gives 3 and a 5-byte
            // frame.
            frame[2] = (byte)(len + 2);
            Array.Copy(data, 0, frame, 3, len);
            frame[len + 3] = CheckSum(frame, 1, len + 2);
            mPort.Write(frame, 0, frame.Length);
        }

        private bool OpenPort()
        {
            // An open port is kept when no name is set or the name still matches, so changing
            // PortName makes the next send switch ports.
            if (mPort != null && mPort.IsOpen && (PortName == "" || PortName == mPort.PortName))
                return true;
            if (mPort != null)
                mPort.Close();
            mPort = null;
            // With no name set, every port on the system is tried in turn and the first that opens
            // is used.
            string[] names = PortName == "" ? SerialPort.GetPortNames() : new string[] { PortName };
            foreach (string name in names)
            {
                SerialPort port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
                try
                {
                    port.Open();
                }
                catch (Exception)
                {
                    continue;
                }
                mPort = port;
                new Thread(ReadThread) { IsBackground = true }.Start(port);
                return true;
            }
            // Returning false makes SendPack drop the pack without writing anything.
            return false;
        }

        private static byte CheckSum(byte[] buf, int start, int len)
        {
            byte sum = 0;
            for (int i = start; i < start + len; i++)
                sum += buf[i];
            return sum;
        }

        private void ReadThread(object obj)
        {
            SerialPort port = (SerialPort)obj;
            // 258 bytes fits the longest frame, a length byte of 255 plus the 0xA5 and the sum.
            byte[] frame = new byte[258];
            int flen = 0;
            try
            {
                while (true)
                {
                    byte b = (byte)port.ReadByte();
                    // Bytes before a 0xA5 are skipped, so the reader syncs on the next frame
                    // start.
                    if (flen == 0 && b != 0xA5)
                        continue;
                    frame[flen++] = b;
                    // The whole frame is len + 2 bytes, and frame[2] is only read once three bytes
                    // are in.
                    if (flen < 3 || flen < frame[2] + 2)
                        continue;
                    flen = 0;
                    // Below 2 the length cannot cover cmd and len; a bad sum drops the frame, and
                    // flen is already zero, so the hunt for 0xA5 starts again.
                    if (frame[2] < 2 || CheckSum(frame, 1, frame[2]) != frame[frame[2] + 1])
                        continue;
                    byte[] rbuf = new byte[frame[2]];
                    // rbuf is cmd, len and data, without the 0xA5 and the sum.
                    Array.Copy(frame, 1, rbuf, 0, rbuf.Length);
                    RaiseReceiveEvent(rbuf);
                }
            }
            catch (Exception)
            {
            }
        }

        private void RaiseReceiveEvent(byte[] rbuf)
        {
            Event_ReceiveEvent handler = ReceiveEvent;
            if (handler == null)
                return;
            if (mContext != null)
                mContext.Post(delegate { handler(rbuf, rbuf.Length); }, null);
            else
                handler(rbuf, rbuf.Length);
        }
    }
}
