/*
 * Talks to one HID device, found by vendor and product id, by cutting packs into output reports
 * and joining input reports back into packs. Open starts a background reader on the stream, and
 * that reader raises ReceiveEvent on its own thread for each whole pack. An IOException on either
 * side drops the stream, which makes IsLinkFail true; once Init has hooked the window, the next
 * device-change message tries Open again.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using HidSharp;

namespace BigFlyShark
{
    // A pack is cmd, its data's length (16 bits, low byte first) and the data, split over
    // as many reports as it takes; each report leads with report id 0 and a pack starts a report.
    public class HidUsbCommunication
    {
        public delegate void Event_ReceiveEvent(byte cmd, byte[] databuf, int datalen);
        public event Event_ReceiveEvent ReceiveEvent;

        public const int VendorId = 0x0483;
        public const int ProductId = 0x5750;
        private const int WM_DEVICECHANGE = 0x0219;
        private HidStream mStream;

        public bool IsLinkFail
        {
            get { return mStream == null; }
        }

        public void Open()
        {
            HidStream stream;
            HidDevice device = DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId);
            if (device == null || !device.TryOpen(out stream))
                return;
            // Reads block until a report arrives, so the reader thread only ends when the stream
            // fails.
            stream.ReadTimeout = Timeout.Infinite;
            mStream = stream;
            new Thread(ReadThread) { IsBackground = true }.Start(stream);
        }

        public void Init(Window window)
        {
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any device-change message reopens while the link is down; while a stream is held it
            // is ignored.
            if (msg == WM_DEVICECHANGE && IsLinkFail)
                Open();
            return IntPtr.Zero;
        }

        public void UsbPackToUart(ref byte[] databuf, byte cmd, int len)
        {
            HidStream stream = mStream;
            if (stream == null)
                return;
            // Example: cmd 0x11 with 132 data bytes gives 11 84 00 and then the data, 135 bytes in
            // all.
            byte[] pack = new byte[len + 3];
            pack[0] = cmd;
            pack[1] = (byte)len;
            pack[2] = (byte)(len >> 8);
            Array.Copy(databuf, 0, pack, 3, len);

            // Every report is the device's full output length; clearing it fills the tail of the
            // last report with zeros.
            byte[] report = new byte[stream.Device.GetMaxOutputReportLength()];
            try
            {
                // Each report carries report.Length - 1 pack bytes after the id, e.g. with 65-byte
                // reports a 135-byte pack takes three reports carrying 64, 64 and 7 bytes.
                for (int i = 0; i < pack.Length; i += report.Length - 1)
                {
                    Array.Clear(report, 0, report.Length);
                    Array.Copy(pack, i, report, 1, Math.Min(report.Length - 1, pack.Length - i));
                    stream.Write(report);
                }
            }
            catch (IOException)
            {
                // The next device-change message reopens, since the link now shows as failed.
                mStream = null;
            }
        }

        private void ReadThread(object obj)
        {
            HidStream stream = (HidStream)obj;
            byte[] report = new byte[stream.Device.GetMaxInputReportLength()];
            byte[] pack = null;
            int plen = 0;
            try
            {
                while (true)
                {
                    int n = stream.Read(report, 0, report.Length);
                    if (pack == null)
                    {
                        // Only the first report of a pack is read for the size: report[1] is the
                        // cmd, so report[2] and report[3] hold the data length, and 3 is added for
                        // the header.
                        pack = new byte[3 + report[2] + (report[3] << 8)];
                        plen = 0;
                    }
                    // The copy is capped at what the pack still needs, so the padding after the
                    // end of a pack is dropped.
                    int tlen = Math.Min(n - 1, pack.Length - plen);
                    Array.Copy(report, 1, pack, plen, tlen);
                    plen += tlen;
                    if (plen < pack.Length)
                        continue;

                    byte[] databuf = new byte[pack.Length - 3];
                    Array.Copy(pack, 3, databuf, 0, databuf.Length);
                    if (ReceiveEvent != null)
                        ReceiveEvent(pack[0], databuf, databuf.Length);
                    // Setting pack to null makes the next report start a new pack.
                    pack = null;
                }
            }
            catch (IOException)
            {
                mStream = null;
            }
        }
    }
}
