/*
 * Pushes a firmware image to the device over HID or the serial port in three acknowledged steps: a
 * start command carrying a target byte and the image length, then chunks each led by their byte
 * offset, then an end command carrying a 32-bit byte sum. Each step goes through SendAndWait,
 * which blocks until one of the two receive handlers sees an answer to the same command or two
 * seconds pass. The handlers, subscribed once in the constructor, share mWaitCmd, mAccepted and
 * mAnswer with SendAndWait. Any refused or unanswered step, or StopUpgrade seen before a chunk,
 * ends the run without reporting 100.
 */
using System;
using System.IO;
using System.Threading;

namespace BigFlyShark
{
    public class Firmware
    {
        public delegate void CallBack_ProgressChanged(int Progress);

        private const int SendBuffLimitInUart = 128;
        private const int AnswerTimeout = 2000;
        public byte FwUpdateUserInf;
        public int SendBuffLimitInUsb;
        public string BinFilePath;
        public CallBack_ProgressChanged ReportProgress;
        public bool StopUpgrade;
        public bool IsUpdating;

        private AutoResetEvent mAnswer = new AutoResetEvent(false);
        private byte mWaitCmd;
        private bool mAccepted;

        public Firmware()
        {
            SGlobalVariable.mUsbCommunication.ReceiveEvent += Event_IsReceiveEvent;
            SGlobalVariable.mUsartComm.ReceiveEvent += Event_UartPackReceiveEvent;
        }

        public void UpgradeByHid()
        {
            Upgrade(true, SendBuffLimitInUsb);
        }

        public void UpgradeByUart()
        {
            Upgrade(false, SendBuffLimitInUart);
        }

        private void Upgrade(bool isusb, int limit)
        {
            // IsUpdating is cleared in the finally block, so it drops back to false on every exit,
            // including a read error or an early return.
            IsUpdating = true;
            StopUpgrade = false;
            try
            {
                byte[] file = File.ReadAllBytes(BinFilePath);
                byte[] tdata = new byte[5];
                tdata[0] = FwUpdateUserInf;
                // The length goes out as four bytes in the machine's byte order after the target
                // byte, five bytes in all.
                BitConverter.GetBytes(file.Length).CopyTo(tdata, 1);
                if (!SendAndWait(isusb, SGlobalVariable.CI_FwStart, tdata))
                    return;
                for (int offset = 0; offset < file.Length; offset += limit)
                {
                    if (StopUpgrade)
                        return;
                    int len = Math.Min(limit, file.Length - offset);
                    tdata = new byte[len + 4];
                    BitConverter.GetBytes(offset).CopyTo(tdata, 0);
                    Array.Copy(file, offset, tdata, 4, len);
                    if (!SendAndWait(isusb, SGlobalVariable.CI_FwData, tdata))
                        return;
                    // Scaled to 99 so that 100 is left for an accepted end; the long multiply
                    // keeps large files from overflowing, e.g. 1000 bytes with 128-byte chunks
                    // reports 12 after the first chunk and 99 after the last, which holds 104
                    // bytes.
                    ReportProgress((int)((offset + len) * 99L / file.Length));
                }
                // The sum wraps at 32 bits.
                uint sum = 0;
                foreach (byte b in file)
                    sum += b;
                if (SendAndWait(isusb, SGlobalVariable.CI_FwEnd, BitConverter.GetBytes(sum)))
                    ReportProgress(100);
            }
            finally
            {
                IsUpdating = false;
            }
        }

        private bool SendAndWait(bool isusb, byte cmd, byte[] tdata)
        {
            // The awaited command is set and the event reset before sending, so an answer that
            // comes back fast is still caught and an earlier Set cannot satisfy this wait.
            mWaitCmd = cmd;
            mAccepted = false;
            mAnswer.Reset();
            if (isusb)
                SGlobalVariable.mUsbCommunication.UsbPackToUart(ref tdata, cmd, tdata.Length);
            else
                SGlobalVariable.mUsartComm.SendPack(cmd, ref tdata, tdata.Length);
            return mAnswer.WaitOne(AnswerTimeout) && mAccepted;
        }

        private void Event_IsReceiveEvent(byte cmd, byte[] databuf, int datalen)
        {
            if (cmd != mWaitCmd || datalen < 1)
                return;
            // A first answer byte of zero means accepted; anything else counts as a refusal.
            mAccepted = databuf[0] == 0;
            mAnswer.Set();
        }

        private void Event_UartPackReceiveEvent(byte[] rbuf, int dlen)
        {
            // A serial pack arrives as cmd, len and data, so rbuf[2] is the first data byte, and
            // dlen above 2 makes sure it is there.
            if (dlen > 2)
                Event_IsReceiveEvent(rbuf[0], new byte[] { rbuf[2] }, 1);
        }
    }
}
