/*
 * Drives the firmware updater window: it picks a firmware file, runs the upgrade on a background
 * worker, and shows device information replies. At load it pre-selects a file and target from the
 * application's firmware folder, and a one-second timer enables or disables the start button from
 * the link and update state. The start handler copies the chosen target's settings and file path
 * into SGlobalVariable.mFirmware before the worker runs, and the worker then upgrades over HID
 * when the USB link is up and over UART otherwise. Device replies arrive from either transport and
 * meet in Comm_IsReceiveEvent, which updates the information text on the UI thread for USB
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Windows.Media.Animation;

using BigFlyShark;

namespace SharkFirmware
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the image to flash, set on the UI thread in the start handler before the worker
        /// starts, then read by MainControlUpgrade on the worker thread.
        /// </summary>
        private string BinFilePath;
        private System.Windows.Threading.DispatcherTimer Timer_sec = null;

        public MainWindow()
        {
            InitializeComponent();
            // USB setup is split in two: the device is opened and both receive events are hooked
            // here, while Init, which takes this window, waits for the Loaded event.
            Loaded += Window_Loaded;

            SGlobalVariable.mUsbCommunication.Open();
            SGlobalVariable.mUsbCommunication.ReceiveEvent += new HidUsbCommunication.Event_ReceiveEvent(Event_IsReceiveEvent);
            SGlobalVariable.mUsartComm.ReceiveEvent += Event_UartPackReceiveEvent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SGlobalVariable.mUsbCommunication.Init(this);

            Timer_sec = new System.Windows.Threading.DispatcherTimer();
            // Ticks every 1000 ms on the UI thread, so timer_Tick_sec can touch the start button
            // directly.
            Timer_sec.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            Timer_sec.IsEnabled = true;
            Timer_sec.Tick += new EventHandler(timer_Tick_sec);

            System.IO.DirectoryInfo DInfo = new System.IO.DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory + "\\firmware");
            if (DInfo.Exists)
            {
                System.IO.FileSystemInfo[] fileList = DInfo.GetFileSystemInfos();
                foreach (System.IO.FileSystemInfo file in fileList)
                {
                    if (file is System.IO.FileInfo fileInfo)
                    {
                        System.Console.WriteLine(fileInfo.DirectoryName + "\\" + fileInfo.Name);
                        // Only the first file whose name contains "FW_" is looked at, because the
                        // break below ends the loop whether or not its digit matched a case.
                        if (fileInfo.Name.IndexOf("FW_") > -1)
                        {
                            // Takes the character five from the end, the one just before a
                            // four-character extension; for "FW_Main_2.bin" (length 13) that is
                            // index 8, '2'. The digit matches the FwUpdateUserInf value that the
                            // start handler sets for the radio button chosen here.
                            switch (fileInfo.Name.Substring(fileInfo.Name.Length - 5, 1))
                            {
                                case "0":
                                    radioButton3.IsChecked = true;
                                    B_MC_Update_SFile_tilt2.Content = fileInfo.DirectoryName + "\\" + fileInfo.Name;
                                    break;
                                case "1":
                                    radioButton2.IsChecked = true;
                                    B_MC_Update_SFile_tilt1.Content = fileInfo.DirectoryName + "\\" + fileInfo.Name;
                                    break;
                                case "2":
                                    radioButton1.IsChecked = true;
                                    B_MC_Update_SFile.Content = fileInfo.DirectoryName + "\\" + fileInfo.Name;
                                    break;
                            }
                            break;
                        }
                    }

                }
            }
        }

        private void timer_Tick_sec(object sender, EventArgs e)
        {
            // A failed link disables the start button on every tick, and it is re-enabled only
            // once the link is back and no update is in progress.
            if (SGlobalVariable.mUsbCommunication.IsLinkFail)
                B_MC_Update_Start.IsEnabled = false;
            else if (!SGlobalVariable.mFirmware.IsUpdating)
                B_MC_Update_Start.IsEnabled = true;
        }


        /// <summary>
        /// Shared sink for replies from both transports; isusb is not read here. Only CI_GetMacDesc
        /// replies are handled, and other commands are ignored.
        /// </summary>
        public void Comm_IsReceiveEvent(bool isusb, byte cmd, byte[] databuf, int datalen)
        {
            if (cmd == SGlobalVariable.CI_GetMacDesc)
            {
                object tobj = WpfMiscFunction.WpfMiscFunction1.BytesToStruct(databuf, SGlobalVariable.FW_Inf.GetType());
                // BytesToStruct returns null when the payload is shorter than the marshalled
                // struct, so a short reply leaves FW_Inf and the text unchanged.
                if (tobj == null)
                    return;
                SGlobalVariable.FW_Inf = (SGlobalVariable.tFW_Information)tobj;
                string tstr = Encoding.Default.GetString(SGlobalVariable.FW_Inf.DesStr, 0, SGlobalVariable.FW_Inf.DesStr.Length);
                // The description is a fixed-size byte field, so the text is cut at the first NUL
                // to drop the unused tail.
                int nulIndex = tstr.IndexOf('\0');
                if (nulIndex >= 0)
                    tstr = tstr.Remove(nulIndex);

                L_FWInf.Text = "FW Version: " + SGlobalVariable.FW_Inf.BuildTime.ToString() + System.Environment.NewLine +
                    "ID:  " + SGlobalVariable.FW_Inf.ChipId.ToString() + System.Environment.NewLine +
                    "HW Version: " + SGlobalVariable.FW_Inf.HWVer.ToString() + "." + SGlobalVariable.FW_Inf.MVer.ToString() + System.Environment.NewLine +
                    "FlightTime: " + (SGlobalVariable.FW_Inf.FlyTime/60).ToString() + "Min"+ System.Environment.NewLine +
                    tstr;
            }
        }
        private void Event_UartPackReceiveEvent(byte[] rbuf, int dlen)
        {
            // A UART pack is laid out as [command, length, payload...], where length counts the
            // two header bytes. For example {cmd, 6, a, b, c, d} gives a four-byte payload. Packs
            // shorter than three bytes carry no payload and are dropped.
            if (dlen < 3) return;
            byte[] tbuf = new byte[rbuf[1] - 2];
            Array.Copy(rbuf, 2, tbuf, 0, tbuf.Length);
            Comm_IsReceiveEvent(false, rbuf[0], tbuf, rbuf[1] - 2);
        }
        public void Event_IsReceiveEvent(byte cmd, byte[] databuf, int datalen)
        {
            // HID data arrives off the UI thread, so the handler re-enters itself through a
            // synchronous Dispatcher.Invoke. The receiving thread then blocks until the UI has
            // handled the reply.
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.Invoke(new HidUsbCommunication.Event_ReceiveEvent(Event_IsReceiveEvent), cmd, databuf, datalen);
            }
            else
            {
                Comm_IsReceiveEvent(true, cmd, databuf, datalen);
            }
        }

        /// <summary>
        /// Forwards a command and payload of wLen bytes to the USB link's UART packing call.
        /// </summary>
        public void ComSendPack(ref byte[] databuf,byte Cmd ,int wLen)
        {
            SGlobalVariable.mUsbCommunication.UsbPackToUart(ref databuf, Cmd, wLen);
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted is raised on the thread that started the worker, here the UI
            // thread, so the button can be set directly.
            B_MC_Update_Start.IsEnabled = true;
        }

        /// <summary>
        /// Reads the whole file and decrypts it with DES in ECB mode using a fixed key. Errors from
        /// opening the file escape to the caller, but any error while decrypting or removing the
        /// padding returns null.
        /// </summary>
        public byte[] DecryptFile(string filePath, string keyStr)
        {
            byte[] decryptedData;
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();  //实例化DES
                                                                            /*
                                                                             * 对于解密，可由用户选择 CipherMode.CBC、CipherMode.CFB 或 CipherMode.ECB 模式。需要说明的一点是 CipherMode.OFB 在 KeySize 为 128 时不受任何 CrytoAPI 提供程序支持；而 CipherMode.CTS 不受任何 CrytoAPI 提供程序支持。由于不能将 KeySize 属性设置为 64 位，所以无法从算法中检索 CipherMode.OFB 和 CipherMode.CTS。若要有效使用这些模式，请首先实例化该算法，然后再指定模式和填充。
                                                                             */
            des.Mode = CipherMode.ECB;//设置算法支持的块密码操作模式
            des.Key = new byte[8] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, (int)fs.Length);
                //使用内存流实例化解密流对象
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        try
                        {
                            cs.Write(data, 0, data.Length);
                            //终止编码
                            cs.FlushFinalBlock();
                            // FlushFinalBlock has to run before ToArray, because it decrypts the
                            // last block and removes its padding.
                            decryptedData = ms.ToArray();
                            cs.Close();
                        }
                        catch
                        {
                            decryptedData = null;
                        }
                    }
                    ms.Close();
                }
                fs.Close();
            }
            return decryptedData;
        }

        delegate void _setbutton(System.Windows.Controls.Button obj, string txt);
        /// <summary>
        /// Called from the worker thread, so the update is queued with BeginInvoke. The caller does
        /// not wait for the UI, unlike Event_IsReceiveEvent.
        /// </summary>
        private void setbutton(System.Windows.Controls.Button obj, string txt)
        {
            if (obj.Dispatcher.Thread != Thread.CurrentThread)
            {
                obj.Dispatcher.BeginInvoke(new _setbutton(setbutton), obj, txt);
            }
            else
            {
                obj.Content = txt;
            }
        }

        private void CallBack_ProgressChanged(int Progress)
        {
            // The worker reports a whole percentage and the start button shows it as its caption,
            // for example 42 becomes "42%".
            setbutton(B_MC_Update_Start, Progress.ToString() + "%");
        }
        /// <summary>
        /// Runs on the BackgroundWorker's thread. Both branches hand over the same path and
        /// progress callback, and the link state alone decides between HID and UART.
        /// </summary>
        public void MainControlUpgrade(object sender, DoWorkEventArgs e)
        {
            if (!SGlobalVariable.mUsbCommunication.IsLinkFail)
            {
                SGlobalVariable.mFirmware.BinFilePath = this.BinFilePath;
                SGlobalVariable.mFirmware.ReportProgress = CallBack_ProgressChanged;
                SGlobalVariable.mFirmware.UpgradeByHid();
            }
            else
            {
                SGlobalVariable.mFirmware.BinFilePath = this.BinFilePath;
                SGlobalVariable.mFirmware.ReportProgress = CallBack_ProgressChanged;
                SGlobalVariable.mFirmware.UpgradeByUart();
            }

        }
        #region ui_event--------------------------------------------------
        private void B_MC_Update_SFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Shared by the file buttons: the chosen path is kept in the clicked button's Content,
            // which the start handler later reads as the path. Cancelling the dialog keeps the old
            // path.
            if (openFileDialog.ShowDialog() == true)
                ((Button)sender).Content = openFileDialog.FileName;
        }

        private void B_MC_Update_Start_Click(object sender, RoutedEventArgs e)
        {
            // Each radio button maps to a target code, a USB send-buffer limit and its own file
            // button: radioButton1 to 2 and 512, radioButton2 to 1 and 128, radioButton3 to 0 and
            // 128. If none is checked, BinFilePath keeps its last value, which at first is null,
            // and File.Exists(null) returns false.
            if (radioButton1.IsChecked == true)
            {
                SGlobalVariable.mFirmware.FwUpdateUserInf = 2;
                SGlobalVariable.mFirmware.SendBuffLimitInUsb = 512;
                BinFilePath = B_MC_Update_SFile.Content.ToString();
            }
            if (radioButton2.IsChecked == true)
            {
                SGlobalVariable.mFirmware.FwUpdateUserInf = 1;
                SGlobalVariable.mFirmware.SendBuffLimitInUsb = 128;
                BinFilePath = B_MC_Update_SFile_tilt1.Content.ToString();
            }
            if (radioButton3.IsChecked == true)
            {
                SGlobalVariable.mFirmware.FwUpdateUserInf = 0;
                SGlobalVariable.mFirmware.SendBuffLimitInUsb = 128;
                BinFilePath = B_MC_Update_SFile_tilt2.Content.ToString();
            }

            if (!File.Exists(BinFilePath))
            {
                MessageBox.Show("File not exist");
            }
            else
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(MainControlUpgrade);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
                worker.RunWorkerAsync();
                // Disabled right away so a second click cannot start another worker.
                // backgroundWorker1_RunWorkerCompleted enables it again when the worker finishes.
                B_MC_Update_Start.IsEnabled = false;
            }
        }

        private void B_UpdateMC_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the flag and does not wait for the worker, so the start button stays
            // disabled until the worker completes.
            SGlobalVariable.mFirmware.StopUpgrade = true;
        }

        private void B_RefMCSWInf_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder stays until a CI_GetMacDesc reply reaches Comm_IsReceiveEvent.
            L_FWInf.Text = "...";
            // The request has a zero-length payload, and the one-byte array only gives the ref
            // parameter a buffer.
            byte[] tdata = new byte[1];
            SGlobalVariable.mUsbCommunication.UsbPackToUart(ref tdata, SGlobalVariable.CI_GetMacDesc, 0);
            // The request always goes to the USB path first and is sent over UART as well only
            // when the USB link has failed.
            if (SGlobalVariable.mUsbCommunication.IsLinkFail)
            {
                SGlobalVariable.mUsartComm.SendPack(SGlobalVariable.CI_GetMacDesc, ref tdata, 0);
            }
        }
        #endregion
    }
}
