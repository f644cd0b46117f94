/*
 * Runs the firmware code against a Python device script that the test starts, fed an output folder
 * and the description fields, and whose first stdout line names the serial port to use. The tests
 * check that HID stays down when no device is found, that the description round-trips over serial,
 * and that uploads end with progress 100 or stop short. The upload tests also cover stopping,
 * timing out and refusal. Each test gets its own temp folder and script process, both removed in
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BigFlyShark;
using Xunit;

namespace SharkFirmware.Tests
{
    public class DeviceTests : IDisposable
    {
        private string mOutDir = Directory.CreateTempSubdirectory().FullName;
        private Process mDevice;

        public DeviceTests()
        {
            string root = AppContext.BaseDirectory;
            // The folder tree is walked up from the test binaries until stubs/device.py turns up.
            while (!File.Exists(Path.Combine(root, "stubs", "device.py")))
                root = Path.GetDirectoryName(root);
            ProcessStartInfo info = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            // After the folder, the arguments are build time, chip id, HW version, M version, fly
            // time and the description text, which the description test checks.
            foreach (string arg in new string[] { Path.Combine(root, "stubs", "device.py"), mOutDir, "20261211", "4660", "2", "7", "3600", "Shark Tilt" })
                info.ArgumentList.Add(arg);
            mDevice = Process.Start(info);
            SGlobalVariable.mUsartComm.PortName = mDevice.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            mDevice.Kill();
            Directory.Delete(mOutDir, true);
        }

        [Fact]
        public void HidWithoutDeviceLeavesLinkFailed()
        {
            SGlobalVariable.mUsbCommunication.Open();
            Assert.True(SGlobalVariable.mUsbCommunication.IsLinkFail);
            byte[] tdata = new byte[1];
            // With the link down this call returns without writing and must not throw; the array
            // stands in for a pack with no data.
            SGlobalVariable.mUsbCommunication.UsbPackToUart(ref tdata, SGlobalVariable.CI_GetMacDesc, 0);
        }

        [Fact]
        public void RefreshOverSerialGivesTheDescription()
        {
            byte[] tbuf = null;
            ManualResetEventSlim got = new ManualResetEventSlim();
            UsartComm.Event_ReceiveEvent handler = (rbuf, dlen) =>
            {
                if (rbuf[0] != SGlobalVariable.CI_GetMacDesc || dlen < 3)
                    return;
                // The data length is the len byte minus the two bytes it counts for cmd and len.
                tbuf = new byte[rbuf[1] - 2];
                Array.Copy(rbuf, 2, tbuf, 0, tbuf.Length);
                got.Set();
            };
            SGlobalVariable.mUsartComm.ReceiveEvent += handler;
            byte[] tdata = new byte[1];
            SGlobalVariable.mUsartComm.SendPack(SGlobalVariable.CI_GetMacDesc, ref tdata, 0);
            Assert.True(got.Wait(5000));
            SGlobalVariable.mUsartComm.ReceiveEvent -= handler;

            // Pinning gives the marshaller a fixed address to read the packed struct from.
            GCHandle pin = GCHandle.Alloc(tbuf, GCHandleType.Pinned);
            SGlobalVariable.tFW_Information inf = Marshal.PtrToStructure<SGlobalVariable.tFW_Information>(pin.AddrOfPinnedObject());
            pin.Free();
            Assert.Equal(Marshal.SizeOf<SGlobalVariable.tFW_Information>(), tbuf.Length);
            Assert.Equal((20261211u, 4660u, (byte)2, (byte)7, 3600u), (inf.BuildTime, inf.ChipId, inf.HWVer, inf.MVer, inf.FlyTime));
            // The 32-byte string is padded with zeros, which are trimmed before comparing.
            Assert.Equal("Shark Tilt", Encoding.Default.GetString(inf.DesStr).TrimEnd('\0'));
        }

        private int Upgrade(string file, byte target, Firmware.CallBack_ProgressChanged report)
        {
            int last = -1;
            SGlobalVariable.mFirmware.FwUpdateUserInf = target;
            // The USB limit is set but not used, since UpgradeByUart always sends 128-byte chunks.
            SGlobalVariable.mFirmware.SendBuffLimitInUsb = 128;
            SGlobalVariable.mFirmware.BinFilePath = file;
            // last stays -1 when no progress is reported, which means the start step failed.
            SGlobalVariable.mFirmware.ReportProgress = Progress => { last = Progress; report(Progress); };
            SGlobalVariable.mFirmware.UpgradeByUart();
            // The upgrade runs on this thread, so it is over by now and the finally block has
            // cleared IsUpdating.
            Assert.False(SGlobalVariable.mFirmware.IsUpdating);
            return last;
        }

        private string MakeFile(int len)
        {
            byte[] data = new byte[len];
            // Seeding with the length gives the same bytes for the same size, and the file is
            // overwritten each time.
            new Random(len).NextBytes(data);
            string file = Path.Combine(mOutDir, "FW_test_1.bin");
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void UpgradeByUartDeliversTheWholeFile()
        {
            string file = MakeFile(1000);
            Assert.Equal(100, Upgrade(file, 1, Progress => { }));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mOutDir, "tilt1.bin")));
        }

        [Fact]
        public void StopUpgradeStopsShortAndTheNextUpgradeRunsWhole()
        {
            string file = MakeFile(1000);
            // Stopping after the first report ends the run at 12 (128 of 1000 bytes), and no
            // tilt1.bin is written.
            Assert.True(Upgrade(file, 1, Progress => SGlobalVariable.mFirmware.StopUpgrade = true) < 100);
            Assert.False(File.Exists(Path.Combine(mOutDir, "tilt1.bin")));
            // Upgrade resets StopUpgrade when it starts, so this second run goes through to 100.
            Assert.Equal(100, Upgrade(file, 1, Progress => { }));
        }

        [Fact]
        public void UpgradeEndsWithoutAnAnswer()
        {
            // The path names no file in the fresh folder, so opening the port fails, nothing is
            // sent and the start times out after two seconds.
            SGlobalVariable.mUsartComm.PortName = Path.Combine(mOutDir, "ttyNone");
            Assert.Equal(-1, Upgrade(MakeFile(300), 1, Progress => { }));
        }

        [Fact]
        public void UpgradeEndsWhenTheDeviceRefuses()
        {
            // With target 3 the device is expected to refuse the start, so no progress is ever
            // reported.
            Assert.Equal(-1, Upgrade(MakeFile(300), 3, Progress => { }));
        }
    }
}
