/*
 * Holds the patch state for the main window: per-component version numbers, cellular USB hardware
 * ID pieces, device and power-setting names, folder paths and progress counters.
 * UpdateInfoDllAndCerts uses the folder fields. It installs a certificate into the machine's
 * TrustedPublisher store with certutil.exe, deletes the certificate file again, and then updates
 * M3DllInfo.dll in both system folders. The folder fields start as null and must be assigned
 * before that method runs, because Path.Combine throws ArgumentNullException on a null path. The
 * progress fields are volatile so that values written on one thread are seen on another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Expected version numbers for each component. The prefix names the component and the
        /// numeric suffix distinguishes the variants, which do not all share the same value.
        /// </summary>
        private const int FIN_03_VER = 19;
        private const int FIN_04_VER = 19;
        private const int FIN_05_VER = 13;
        private const int FIN_06_VER = 19;

        private const int FST_03_VER = 19;
        private const int FST_04_VER = 19;
        private const int FST_05_VER = 19;
        private const int FST_06_VER = 19;

        private const int GLV_03_VER = 19;
        private const int GLV_04_VER = 19;
        private const int GLV_05_VER = 15;
        private const int GLV_06_VER = 20;

        private const int STY_03_VER = 19;
        private const int STY_04_VER = 19;
        private const int STY_05_VER = 14;
        private const int STY_06_VER = 19;

        private const int WET_03_VER = 19;
        private const int WET_04_VER = 19;
        private const int WET_05_VER = 19;
        private const int WET_06_VER = 19;

        private bool bMesa3 = false;
        private bool bSelvatro = false;
        private bool bPassiveInstall = false;
        private bool bTopcon = false;
        private bool bUpdateCell = false;

        // Constants for checking cellular

        private const string CELLULAR_HW_ID_BEGIN = @"USB\VID_1199&PID_9071";

        /// <summary>
        /// USB hardware IDs take the form USB\VID_xxxx&amp;PID_xxxx, and composite devices add an
        /// MI_nn interface number; these pieces follow that layout.
        /// </summary>
        private const string CELLULAR_HW_ID_QD_BEGIN = @"USB\VID_1199&PID_9070";
        private const string CELLULAR_HW_ID_END_DM = @"MI_00";
        private const string CELLULAR_HW_ID_END_NMEA = @"MI_02";
        private const string CELLULAR_HW_ID_END_AT = @"MI_03";
        private const string CELLULAR_HW_ID_END_MBIM = @"MI_0c";
        private const string CELLULAR_HW_ID_END_QD = "";

        private CellPackage cellPackage = CellPackage.Invalid;
        /// <summary>
        /// Starts at 0xFFFF, the largest UInt16 value, rather than 0.
        /// </summary>
        private UInt16 cellType = 0xFFFF;

        /// <summary>
        /// All five paths start as null and are filled in elsewhere before any path is built from
        /// them.
        /// </summary>
        private string programFiles = null;
        private string dorneBexFolder = null;
        private string profilesFolder = null;
        private string system32Folder = null;
        private string syswow64Folder = null;

        private uint buildJDate = 0;

        private bool UpdateInfoDllAndCerts()
        {
            // Results are combined with &=, so one failed step makes the method return false, yet
            // every later step still runs.
            bool bSuccess = true;

            // Update the certificate
            bSuccess &= WriteIfNotExist(Path.Combine(dorneBexFolder, "jscertC.cer"), Properties.Resources.JSCertCCer);
            var certProc = new Process();
            certProc.StartInfo.FileName = Path.Combine(system32Folder, "certutil.exe");
            // -addstore -f puts the certificate in the TrustedPublisher store and overwrites a
            // matching entry that is already there.
            certProc.StartInfo.Arguments = String.Format("-addstore -f TrustedPublisher \"{0}\"", Path.Combine(dorneBexFolder, "jscertC.cer"));
            certProc.StartInfo.CreateNoWindow = true;
            // .NET requires UseShellExecute to be false whenever standard output or error is
            // redirected.
            certProc.StartInfo.UseShellExecute = false;
            certProc.StartInfo.RedirectStandardOutput = true;
            certProc.StartInfo.RedirectStandardError = true;
            certProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            certProc.Start();
            // The wait is limited to 10 seconds (10000 ms). ExitCode is read only in the branches
            // after a successful wait, because reading it before the process exits throws
            // InvalidOperationException.
            if (certProc.WaitForExit(10000) == false)
            {
                LogMessage("Error waiting for certutil.exe to update jscertC.cer");
                bSuccess = false;
            }
            else if (certProc.ExitCode == 0)
            {
                LogMessage("Updated JS Cert C");
            }
            else
            {
                LogMessage("Error updating jscertC.cer.  Exit code = " + certProc.ExitCode);
                bSuccess = false;
            }
            // Releases the process handle once the exit code has been read.
            certProc.Dispose();

            // Delete the cert we added since the other patch updates don't expect it
            File.Delete(Path.Combine(dorneBexFolder, "jscertC.cer"));

            // Both calls use the same file name and version but a separate embedded resource.
            // System32 takes the 64-bit copy and SysWOW64 the 32-bit one on 64-bit Windows.
            bSuccess &= UpdateAppIfNeeded(system32Folder, "M3DllInfo.dll", _M3DllInfo_version, Properties.Resources.M3DllInfoDll_System32);
            bSuccess &= UpdateAppIfNeeded(syswow64Folder, "M3DllInfo.dll", _M3DllInfo_version, Properties.Resources.M3DllInfoDll_SysWOW64);

            return bSuccess;
        }

        #region DriverInstall
        private const string _M3DrvBatteryHealth_DRIVER_DEVICE_NAME = @"Battery Health Monitor";
        private const string _M3DrvKeypad_DRIVER_DEVICE_NAME = @"Mesa3 Keypad Device";
        private const string _M3DrvExpansion_DRIVER_DEVICE_NAME = @"M3DrvExpansion Device";
        private const string _M3DrvID_DRIVER_DEVICE_NAME = @"M3DrvID Device";

        private const string _AVCameraStream_DRIVER_DEVICE_NAME = @"Intel(R) AVStream Camera";
        private const string _ISP_DRIVER_DEVICE_NAME = @"Intel(R) Imaging Signal Processor 2600";
        private const string _ControlLogic_DRIVER_DEVICE_NAME = @"Intel(R) Control Logic";
        private const string _FlashTps61311_DRIVER_DEVICE_NAME = @"Flash TPS61311";
        private const string _ProcHostBridge_DRIVER_DEVICE_NAME = @"Intel(R) Celeron(R)/Pentium(R) Processor Host bridge - 5AF0";

        /// <summary>
        /// This name ends with a trailing space; the _TRIM constant below is the same text without
        /// it.
        /// </summary>
        private const string _ISH_DRIVER_DEVICE_NAME = @"Intel(R) Integrated Sensor Solution ";
        private const string _ISH_DRIVER_DEVICE_NAME_TRIM = @"Intel(R) Integrated Sensor Solution";
        private const string _ISH_BUS_DRIVER_DEVICE_NAME = @"ISS Dynamic Bus Enumerator";
        private const string _ISH_MINIPORT_DRIVER_DEVICE_NAME = @"HID PCI Minidriver for ISS";

        private const string _Intel_BT_DRIVER_DEVICE_NAME = @"Intel(R) Wireless Bluetooth(R)";

        private const string _Intel_WiFi_DRIVER_DEVICE_NAME = @"Intel(R) Wireless-AC 9260 160MHz";

        private const string _BroadcomBt_DRIVER_DEVICE_NAME = @"Broadcom Serial Bus Driver over UART Bus Enumerator";

        private const string _SW_GNSS_DRIVER_DEVICE_NAME = @"Sierra Wireless Gnss Device";
        #endregion
        #region PowerSetting
        /// <summary>
        /// Registry subkey holding user power schemes. Each setting stores an ACSettingIndex value
        /// for mains power and a DCSettingIndex value for battery power.
        /// </summary>
        private const string USER_POWER_SCHEME_REG_PATH = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
        private const string AC_SETTING_INDEX = @"ACSettingIndex";
        private const string DC_SETTING_INDEX = @"DCSettingIndex";
        private const string POWER_SCHEME_BALANCED = @"381b4222-f694-41f0-9685-ff5bb260df2e";
        private const string SUB_GUID_BATTERY = @"e73a048d-bf27-4f12-9731-8b2076e8891f";
        private const string SETTING_GUID_CRITICAL_BATTERY_LEVEL = @"9a66d8d7-4ff7-4ef9-b5a2-5a326ca2a469";

        private const uint CRITICAL_BATTERY_INDEX = 0;
        #endregion

        /// <summary>
        /// These counters are volatile, so a reader on another thread always sees the latest
        /// written value.
        /// </summary>
        private volatile bool showProgress = false;
        private volatile int progressMajorValue = 0;
        private volatile int progressMinorValue = 0;
        private volatile int lastProgressMajorValue = 0;
        private const int MAJOR_STEPS = 6;
        private const int MAJOR_STEP_SIZE = 5;
        /// <summary>
        /// With 6 major steps of 5 units each, the major bar tops out at 30.
        /// </summary>
        private const int MAX_PROGRESS_MAJOR_VALUE = MAJOR_STEPS * MAJOR_STEP_SIZE;
        private const int MAX_PROGRESS_MINOR_VALUE = 120;

        private const int PATCH_VERSION = 24330;
        private const int PATCH_SUB_VERSION = 0;
    }
}
