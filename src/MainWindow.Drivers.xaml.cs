/*
 * Compares the drivers installed on the machine with driver packages embedded in the program's
 * resources, then installs, replaces or removes packages as needed. It first reads the Bluetooth
 * type, Wi-Fi type and board revision through NativeMethods, and a registry value that picks one
 * of two camera driver sets. It then walks the signed Plug and Play drivers reported by WMI,
 * taking each driver's date from its INF DriverVer line where it can. Each package has an "update
 * required" flag that starts set and is cleared when ShouldWeUpdateDriver reports the installed
 * version is acceptable. A few packages are instead judged by whether a fixed driver-store folder
 * exists, and a smart-card tray-icon registry value is forced to 0. The update phase then acts on
 * the flags in a fixed order: stale camera store packages are removed before any camera package is
 * installed, and the keypad helper is stopped before keypad or ISH drivers change. Outcomes return
 * through the bool result and three ref flags.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using System.Windows;

namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only if every step that reports a status succeeded, but a failure never
        /// stops the run, so later packages are still tried. bResetRequired and
        /// bRestartKeypadHelper are only ever set to true here, so true values passed in by the
        /// caller survive. If the caller passes bRestartKeypadHelper as true, the helper app is
        /// treated as already stopped and StopApp is not called again. bBatteryMessageNeeded is
        /// always overwritten.
        /// </summary>
        bool UpdateDrivers(ref bool bResetRequired, ref bool bRestartKeypadHelper, ref bool bBatteryMessageNeeded)
        {
            bool bSuccess = true;
            // Stays true when no battery-health driver appears in the WMI list or that driver
            // needs an update from an older year; only the battery case in the loop can clear it.
            bBatteryMessageNeeded = true; // Assume this initially
            int nCompareResult;

            // Every flag starts true, so a package whose device is never listed, or whose entry is
            // skipped during the scan, gets installed in the update phase. Flags are cleared only
            // by an acceptable version, by the hardware-type and board-revision tests, or by a
            // driver-store presence check.
            bool bKeypadUpdateRequired = true;
            bool bExpansionUpdateRequired = true;
            bool bIDUpdateRequired = true;
            bool bBatteryUpdateRequired = true;
            bool bAVCameraUpdateRequired = true;
            bool bCameraISPUpdateRequired = true;
            bool bCameraFlashDriverUpdateRequired = true;
            bool bCameraControlLogicUpdateRequired = true;
            bool bApolloLakeSystemUpdateRequired = true;
            bool bISHUpdateRequired = true;
            bool bISHBusDriverUpdateRequired = true;
            bool bISHMiniportUpdateRequired = true;
            bool bBroadcomBtUpdateRequired = true;
            bool bIntelBtUpdateRequired = true;
            bool bIntelWiFiUpdateRequired = true;

            // A failed NativeMethods read leaves the type at 0, which matches none of the values
            // tested below, so both Bluetooth packages and the Wi-Fi package are dropped.
            ushort btType = 0;
            ushort wifiType = 0;
            // The default and the fallback after a failed read are both 10, so an unknown board is
            // treated as revision 10 or later and its ISH flags are not cleared by the revision
            // test.
            ushort mboardRev = 10;

            // Both reads use ref parameters; zero is written back explicitly on failure in case
            // the call changed the value before failing.
            if (!NativeMethods.GetBtType(ref btType))
            {
                btType = 0;
            }
            if (!NativeMethods.GetWifiType(ref wifiType))
            {
                wifiType = 0;
            }

            // Hardware gating: a btType of 1 keeps only the serial-bus Bluetooth flag and a btType
            // of 3 keeps only the other Bluetooth flag. Any other value clears both.
            if (btType != 1)
            {
                bBroadcomBtUpdateRequired = false;
            }
            if (btType != 3)
            {
                bIntelBtUpdateRequired = false;
            }

            // The Wi-Fi package is kept only when wifiType is exactly 3.
            if (wifiType != 3)
            {
                bIntelWiFiUpdateRequired = false;
            }

            // mboardRev feeds only the ISH test inside the scan loop.
            if (!NativeMethods.GetBoardRev(ref mboardRev))
            {
                mboardRev = 10;
            }

            // The registry can select the May 2017 set of Intel camera drivers instead of the Nov 2017 one
            bool bUsingMay2017CameraDrivers = false;
            // Any failure while reading the selector, including a missing key (OpenSubKey then
            // returns null and GetValue throws), is logged and the default camera set is used; it
            // does not change bSuccess.
            try
            {
                // Registry64 is requested so the 64-bit view of HKLM is read even from a 32-bit
                // process.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey juniperKey = baseKey.OpenSubKey(@"SOFTWARE\Juniper Systems", false))
                    {
                        // The key is opened read-only; only the Camera_Driver_Set value is
                        // consulted.
                        object keyValue = juniperKey.GetValue("Camera_Driver_Set");
                        // object.Equals against a string literal succeeds only when the stored
                        // value is a string with exactly matching, case-sensitive text; a DWORD or
                        // differently cased text keeps the default set.
                        if ((keyValue != null) && (keyValue.Equals("May2017")))
                        {
                            bUsingMay2017CameraDrivers = true;
                            LogMessage("Using May 2017 camera driver set");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the camera comparisons below then use the default
                // set's versions.
                LogMessage("Exception checking for Camera_Driver_Set: " + e.Message);
            }

            // Get a list of installed drivers
            try
            {
                using ManagementObjectSearcher driverSearcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
                using ManagementObjectCollection drivers = driverSearcher.Get();
                // These locals are reassigned at the start of each iteration, so nothing from one
                // driver leaks into the next.
                string vendor = "";
                string deviceName = "";
                string driverDate = "";
                string driverVersion = "";
                string thisInfName;
                DRIVER_VER_INFO thisDriverInfo;
                // Each vendor block below tests the vendor string exactly, so one driver can
                // affect only the flags of the block its vendor matches; the board-revision test
                // is the exception and runs for every driver that gets this far.
                foreach (ManagementObject driver in drivers)
                {
                    // GetProperty converts each WMI property to a string; the check below relies
                    // on an empty string meaning the property was unavailable.
                    vendor = GetProperty(driver["Manufacturer"]);
                    deviceName = GetProperty(driver["DeviceName"]);
                    driverDate = GetProperty(driver["DriverDate"]);
                    driverVersion = GetProperty(driver["DriverVersion"]);
                    // Skipping here means no version comparison happens for this driver, so
                    // whatever package it belongs to keeps its update flag set.
                    if (driverDate.Equals("") || driverVersion.Equals(""))
                    {
                        // We were unable to get the driver date or version, so it's no use continuing with this one.
                        continue;
                    }

                    // Cleared first so that, if the path cannot be built, the GNSS uninstall below
                    // never sees the INF name of a previous driver.
                    thisInfName = null;
                    try
                    {
                        // InfName is a bare file name that is joined to the fixed Windows Inf
                        // folder. If the property is missing, ToString throws, and the catch below
                        // skips the driver.
                        thisInfName = Path.Combine("c:\\Windows\\Inf", driver["InfName"].ToString());
                        // A driver whose INF is not in that folder is skipped entirely, leaving
                        // its package flag set.
                        if (File.Exists(thisInfName))
                        {
                            string driverVerLine = "";
                            string[] infLines = File.ReadAllLines(thisInfName);
                            // Only the first line that contains the text is used. The match is
                            // case-sensitive and also hits a line where the word appears anywhere,
                            // not only as a key.
                            foreach (string infLine in infLines)
                            {
                                // The search stops at the first match, so a later DriverVer line
                                // in the same INF is ignored.
                                if (infLine.Contains("DriverVer"))
                                {
                                    // Spaces and tabs are stripped so that padded and unpadded
                                    // lines split into the same tokens.
                                    driverVerLine = infLine.Replace(" ", "");
                                    driverVerLine = driverVerLine.Replace("\t", "");
                                    break;
                                }
                            }
                            // If no line matched, driverDate keeps the value WMI reported.
                            if(!driverVerLine.Equals(""))
                            {
                                // Example: "DriverVer=MM/DD/YYYY,w.x.y.z" splits into DriverVer,
                                // MM, DD and YYYY, then w.x.y.z, because dots are not delimiters.
                                // That gives five tokens, and driverDate becomes YYYYMMDD. A date
                                // written with dashes splits the same way. Any other token count,
                                // such as extra separators in a trailing comment or a missing
                                // version, keeps the WMI date instead.
                                char[] delimiters = { '=', ',', '/', '-' };
                                string[] tokens = driverVerLine.Split(delimiters);
                                if (tokens.Length == 5)
                                {
                                    // Convert M/D/Y to Y/M/D format
                                    driverDate = tokens[3] + tokens[1] + tokens[2];
                                }
                            }
                        }
                        else
                        {
                            // Same effect as a missing date or version: no comparison, so the
                            // package flag stays set.
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure reading or parsing the INF also skips the driver and leaves
                        // its package flag set, so the scan goes on with the next driver.
                        LogMessage("Exception parsing DriverVer in the '" + deviceName + "' driver inf: " + ex.Message);
                        continue;
                    }

                    // Combines the possibly INF-derived date with the WMI version string;
                    // CompareDriverVersions below compares this object with each packaged version
                    // constant.
                    thisDriverInfo = new DRIVER_VER_INFO(driverDate, driverVersion);

                    // This driver is removed whenever it is listed, with no version check. The INF
                    // path built above is what gets passed to UninstallDriver.
                    if (vendor.Equals(_SIERRA_MFG) && deviceName == _SW_GNSS_DRIVER_DEVICE_NAME)
                    {
                        // The call sits on the left of "&& bSuccess" so it still runs after an
                        // earlier failure; every later status update uses the same order. A reset
                        // is requested only when the uninstall reports that something was actually
                        // removed.
                        bSuccess = UninstallDriver(_SW_GNSS_DRIVER_DEVICE_NAME, thisInfName, out bool bUninstalled) && bSuccess;
                        if (bUninstalled)
                        {
                            bResetRequired = true;
                        }
                    }

                    // Prefix match on the vendor; only the four device names below are acted on,
                    // and other drivers from the same vendor prefix are ignored.
                    if (vendor.StartsWith(_JS_DRIVER_MFG_START))
                    {
                        // The cases share one pattern: when ShouldWeUpdateDriver returns true,
                        // break keeps the flag set; otherwise the flag is cleared.
                        switch (deviceName)
                        {
                            // Battery health is the one case that also manages the battery
                            // message.
                            case _M3DrvBatteryHealth_DRIVER_DEVICE_NAME:
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _M3DrvBatteryHealth_VERSION);
                                // When no update is wanted, both the install flag and the battery
                                // message are cleared.
                                if (!ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    bBatteryUpdateRequired = false;
                                    bBatteryMessageNeeded = false;
                                    break;
                                }
                                // An update is still done here, but the message is suppressed when
                                // the installed driver's date year is 2022 or later.
                                if (thisDriverInfo.year >= 2022)
                                {
                                    bBatteryMessageNeeded = false;
                                }
                                break;
                            // Expansion, ID and keypad follow the plain pattern with no forcing.
                            case _M3DrvExpansion_DRIVER_DEVICE_NAME:
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _M3DrvExpansion_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bExpansionUpdateRequired = false;
                                break;
                            case _M3DrvID_DRIVER_DEVICE_NAME:
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _M3DrvID_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bIDUpdateRequired = false;
                                break;
                            case _M3DrvKeypad_DRIVER_DEVICE_NAME:
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _M3DrvKeypad_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bKeypadUpdateRequired = false;
                                break;
                        }
                    }

                    // Vendor strings in this loop are compared exactly and case-sensitively, so
                    // the differently cased vendor spellings in the later blocks each match only
                    // their own drivers.
                    if (vendor.Equals("Intel Corporation"))
                    {
                        // Declared per driver, so forcing chosen for one camera device never
                        // carries over to the next.
                        bool bForceUpdateAndUninstall = false;
                        switch (deviceName)
                        {
                            // The three camera cases share a pattern. With the registry-selected
                            // set, the expected version is that set's constant and forcing is
                            // passed as true; with the default set, the default constant is used
                            // with no forcing.
                            case _AVCameraStream_DRIVER_DEVICE_NAME:
                                if (bUsingMay2017CameraDrivers)
                                {
                                    bForceUpdateAndUninstall = true;
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _May2017_AVCameraStream_VERSION);
                                }
                                else
                                {
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _Nov2017_AVCameraStream_VERSION);
                                }
                                // The force argument goes into ShouldWeUpdateDriver along with the
                                // comparison result, so with the registry-selected set the
                                // decision may differ from the plain version comparison.
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, bForceUpdateAndUninstall))
                                {
                                    break;
                                }
                                bAVCameraUpdateRequired = false;
                                break;
                            case _ISP_DRIVER_DEVICE_NAME:
                                if (bUsingMay2017CameraDrivers)
                                {
                                    bForceUpdateAndUninstall = true;
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _May2017_ISP_VERSION);
                                }
                                else
                                {
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _Nov2017_ISP_VERSION);
                                }
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, bForceUpdateAndUninstall))
                                {
                                    break;
                                }
                                bCameraISPUpdateRequired = false;
                                break;
                            case _FlashTps61311_DRIVER_DEVICE_NAME:
                                if (bUsingMay2017CameraDrivers)
                                {
                                    bForceUpdateAndUninstall = true;
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _May2017_FlashTps61311_VERSION);
                                }
                                else
                                {
                                    nCompareResult = CompareDriverVersions(thisDriverInfo, _Nov2017_FlashTps61311_VERSION);
                                }
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, bForceUpdateAndUninstall))
                                {
                                    break;
                                }
                                bCameraFlashDriverUpdateRequired = false;
                                break;
                            // If the hardware is absent, the flag was already cleared before the
                            // loop, so this break leaves it false rather than meaning "update".
                            case _Intel_BT_DRIVER_DEVICE_NAME:
                                if(btType != 3)
                                {
                                    // We don't have the hardware, so don't worry about this hardware's driver
                                    break;
                                }
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _Intel_BT_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bIntelBtUpdateRequired = false;
                                break;
                            // Same hardware guard as the Bluetooth case, using wifiType.
                            case _Intel_WiFi_DRIVER_DEVICE_NAME:
                                if(wifiType != 3)
                                {
                                    // We don't have the hardware, so don't worry about this hardware's driver
                                    break;
                                }
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _Intel_WiFi_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bIntelWiFiUpdateRequired = false;
                                break;
                        }                        
                    }

                    // The control-logic driver has its own vendor string. It uses the same set
                    // choice and forcing as the camera cases, but the flag is cleared only on a
                    // false result.
                    if (vendor.Equals("Intel Control Logic Driver"))
                    {
                        bool bForceUpdateAndUninstall = false;
                        if (deviceName == _ControlLogic_DRIVER_DEVICE_NAME)
                        {
                            if (bUsingMay2017CameraDrivers)
                            {
                                bForceUpdateAndUninstall = true;
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _May2017_ControlLogic_VERSION);
                            }
                            else
                            {
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _Nov2017_ControlLogic_VERSION);
                            }
                            if (!ShouldWeUpdateDriver(nCompareResult, deviceName, bForceUpdateAndUninstall))
                            {
                                bCameraControlLogicUpdateRequired = false;
                            }
                        }
                    }

                    // Both the vendor and the device name must match before the host-bridge
                    // version is compared.
                    if (vendor.Equals("INTEL") && deviceName == _ProcHostBridge_DRIVER_DEVICE_NAME)
                    {
                        nCompareResult = CompareDriverVersions(thisDriverInfo, _ApolloLakeDriver_VERSION);
                        if (!ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                        {
                            bApolloLakeSystemUpdateRequired = false;
                        }
                    }

                    // This test runs for every driver that reaches it, not once. On boards below
                    // revision 10 it clears all three ISH flags, and the miniport comparison in
                    // the else branch is never reached.
                    if (mboardRev < 10)
                    {
                        bISHUpdateRequired = false;
                        bISHBusDriverUpdateRequired = false;
                        bISHMiniportUpdateRequired = false;
                    }
                    else if (vendor.Equals("Intel") && deviceName == _ISH_MINIPORT_DRIVER_DEVICE_NAME)
                    {
                        nCompareResult = CompareDriverVersions(thisDriverInfo, _ISH_MINIPORT_VERSION);
                        if (!ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                        {
                            bISHMiniportUpdateRequired = false;
                        }
                    }

                    // Drivers listed under the generic system-devices vendor cover the serial-bus
                    // Bluetooth stack and the ISH bus driver.
                    if (vendor.Equals("(Standard system devices)"))
                    {
                        switch (deviceName)
                        {
                            // Checked only when btType is 1; for other types the flag is already
                            // false.
                            case _BroadcomBt_DRIVER_DEVICE_NAME:
                                if(btType != 1)
                                {
                                    // We don't have the hardware, so don't worry about this hardware's driver
                                    break;
                                }
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _BroadcomBt_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bBroadcomBtUpdateRequired = false;
                                break;
                            // There is no board-revision test here, but this case can only clear
                            // the flag, which the revision test clears anyway on older boards.
                            case _ISH_BUS_DRIVER_DEVICE_NAME:
                                nCompareResult = CompareDriverVersions(thisDriverInfo, _ISH_BUS_VERSION);
                                if (ShouldWeUpdateDriver(nCompareResult, deviceName, false))
                                {
                                    break;
                                }
                                bISHBusDriverUpdateRequired = false;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the WMI query or the enumeration stops the scan. Flags not yet
                // cleared stay true, so those packages are still installed below, and the overall
                // result becomes false.
                LogMessage("Exception getting driver version: " + ex.Message);
                bSuccess = false;
            }

            // The main ISH flag is never cleared by a version comparison. Presence of this exact
            // driver-store folder clears it; otherwise it keeps whatever the board-revision test
            // left.
            if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\ish.inf_amd64_8040d0314402cf80\\ISH.inf"))
            {
                LogMessage("The Intel(R) Integrated Sensor Solution driver is up to date");
                bISHUpdateRequired = false;
            }

            // The port and bus packages are installed whenever their exact store folders are
            // missing, with no version check. In every UpdateDriver call, the file-name array and
            // the resource byte array are paired by position, so both must keep the same length
            // and order.
            if (!File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\ftdiport.inf_amd64_02e6e8b10f1ee812\\ftdiport.inf"))
            {
                LogMessage("FTDI Port driver is out of date");
                bSuccess = UpdateDriver("FTDI Port Driver", new string[] { "ftdiport.inf", "ftdiport.cat", "amd64\\ftcserco.dll", "amd64\\ftser2k.sys", "amd64\\ftserui2.dll" }, new byte[][] { Properties.Resources.ftdiportInf, Properties.Resources.ftdiportCat, Properties.Resources.ftcsercoDll, Properties.Resources.ftser2kSys, Properties.Resources.ftserui2Dll }, out bool bUpdatedUninstalled, true) && bSuccess;
                if (bUpdatedUninstalled)
                {
                    bResetRequired = true;
                }
            }
            // Same presence test for the bus package; the amd64 and i386 subfolder names are
            // passed as part of the file names.
            if (!File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\ftdibus.inf_amd64_27ad3b85ed46c2a0\\ftdibus.inf"))
            {
                LogMessage("FTDI Bus driver is out of date");
                bSuccess = UpdateDriver("FTDI Bus Driver", new string[] { "ftdibus.inf", "ftdibus.cat", "amd64\\ftbusui.dll", "amd64\\ftd2xx64.dll", "amd64\\ftdibus.sys", "amd64\\FTLang.dll", "i386\\ftd2xx.dll" }, new byte[][] { Properties.Resources.ftdibusInf, Properties.Resources.ftdibusCat, Properties.Resources.ftbusuiDll, Properties.Resources.ftd2xx64Dll, Properties.Resources.ftdibusSys, Properties.Resources.FTLangDll, Properties.Resources.ftd2xxDll }, out bool bUpdatedUninstalled, true) && bSuccess;
                if (bUpdatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The smart-card package follows the same presence rule.
            if (!File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\cloud.inf_amd64_4efa5806bf16abd4\\CLOUD.inf"))
            {
                // We want our Smart Card drivers
                LogMessage("Smart Card Driver missing");
                bSuccess = UpdateDriver("SmartCardDriver", new string[] { "CLOUD.inf", "CLOUD.cat", "CLOUDx64.sys", "x64\\WdfCoinstaller01011.dll" }, new byte[][] { Properties.Resources.cloudInf, Properties.Resources.cloudCat, Properties.Resources.cloudx64Sys, Properties.Resources.x64WdfCoinstaller }, out bool bUpdatedUninstalled, true) && bSuccess;
                if (bUpdatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // Next, set the registry key to hide the Smart Card applet from showing as a tray icon by default

            try
            {
                // This registry step runs on every call, whether or not the smart-card package was
                // just installed.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // CreateSubKey opens the key with write access, or creates it if it is
                    // missing, so SetValue below can write.
                    using (RegistryKey smartCardKey = baseKey.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Identive\configuration\04E65710")) // Opens key if already exists
                    {
                        // A missing value reads as -1, which differs from 0, so it gets written. A
                        // value stored as a non-integer type makes the cast throw, which the catch
                        // below logs and counts as a failure.
                        int trayIconValue = (int)smartCardKey.GetValue("TrayIcon", -1);
                        // Writing only when the value is not already 0 keeps repeat runs from
                        // rewriting the registry or logging again.
                        if (trayIconValue != 0)
                        {
                            smartCardKey.SetValue("TrayIcon", 0, RegistryValueKind.DWord);
                            LogMessage("Updated Smart Card registry");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage("Exception setting Smart Card registry key: " + e.Message);
                bSuccess = false;
            }

            // Done with checking; now do any updates that are needed

            if (bBatteryUpdateRequired)
            {
                bool updatedUninstalled;
                // From here on, each package is installed only if its flag survived the checks.
                // For most packages a reset is requested only when UpdateDriver reports, through
                // its out flag, that something was updated or uninstalled.
                bSuccess = UpdateDriver(_M3DrvBatteryHealth_DRIVER_DEVICE_NAME, new string[] { "M3DrvBatteryHealth.inf", "M3AppDiagnostic.exe", "M3DrvBatteryHealth.cat", "M3DrvBatteryHealth.sys", "M3SvcDiagnostic.exe", "Microsoft.Toolkit.Uwp.Notifications.dll" }, new byte[][] { Properties.Resources.M3DrvBatteryHealthInf, Properties.Resources.M3AppDiagnosticExe, Properties.Resources.M3DrvBatteryHealthCat, Properties.Resources.M3DrvBatteryHealthSys, Properties.Resources.M3SvcDiagnosticExe, Properties.Resources.MicrosoftToolkitUwpNotificationsDll }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            if (bExpansionUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_M3DrvExpansion_DRIVER_DEVICE_NAME, new string[] { "M3DrvExpansion.inf", "M3DrvExpansion.cat", "M3DrvExpansion.dll" }, new byte[][] { Properties.Resources.M3DrvExpansionInf, Properties.Resources.M3DrvExpansionCat, Properties.Resources.M3DrvExpansionDll }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            if (bIDUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_M3DrvID_DRIVER_DEVICE_NAME, new string[] { "M3DrvID.inf", "m3drvid.cat", "M3DrvID.dll" }, new byte[][] { Properties.Resources.M3DrvIDInf, Properties.Resources.m3drvidCat, Properties.Resources.M3DrvIDDll }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The keypad helper app is stopped before the keypad driver is replaced. Setting the
            // ref flag tells the caller to restart it later and stops the ISH step below from
            // stopping it a second time.
            if (bKeypadUpdateRequired)
            {
                if (!bRestartKeypadHelper)
                {
                    StopApp("M2AppKeypadHelper.exe");
                    bRestartKeypadHelper = true;
                    // A fixed 500 ms pause follows the stop before any driver files are touched.
                    Thread.Sleep(500);
                }
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_M3DrvKeypad_DRIVER_DEVICE_NAME, new string[] { "M3DrvKeypad.inf", "M3DrvKeypad.cat", "M3DrvKeypad.sys" }, new byte[][] { Properties.Resources.M3DrvKeypadInf, Properties.Resources.M3DrvKeypadCat, Properties.Resources.M3DrvKeypadSys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // All stale camera packages leave the driver store before any camera package is
            // installed. Each of the four camera drivers has up to three known store folders, and
            // only folders that exist are uninstalled.
            if (bAVCameraUpdateRequired)
            {
                // If there's an update needed, first remove all the camera drivers from the driver store
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_009600396c218867\\iacamera64.inf"))
                {
                    // The out value from these uninstall calls is not used; only the success
                    // result is combined, because the install step below requests a reset anyway.
                    bSuccess = UninstallDriver(_AVCameraStream_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_009600396c218867\\iacamera64.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_3d6bd3a2b9be7a63\\iacamera64.inf"))
                {
                    bSuccess = UninstallDriver(_AVCameraStream_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_3d6bd3a2b9be7a63\\iacamera64.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_8df4463e022b44eb\\iacamera64.inf"))
                {
                    bSuccess = UninstallDriver(_AVCameraStream_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iacamera64.inf_amd64_8df4463e022b44eb\\iacamera64.inf", out bool updatedUninstalled) && bSuccess;
                }
            }
            // Same three-folder removal for the ISP driver.
            if (bCameraISPUpdateRequired)
            {
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_42e121a88ec14718\\iaisp64.inf"))
                {
                    bSuccess = UninstallDriver(_ISP_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_42e121a88ec14718\\iaisp64.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_e444e3e82e6562e9\\iaisp64.inf"))
                {
                    bSuccess = UninstallDriver(_ISP_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_e444e3e82e6562e9\\iaisp64.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_9cca1ec6c357bd6d\\iaisp64.inf"))
                {
                    bSuccess = UninstallDriver(_ISP_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\iaisp64.inf_amd64_9cca1ec6c357bd6d\\iaisp64.inf", out bool updatedUninstalled) && bSuccess;
                }
            }
            // Same three-folder removal for the flash driver.
            if (bCameraFlashDriverUpdateRequired)
            {
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_69f1827b67fa3c60\\tps61311.inf"))
                {
                    bSuccess = UninstallDriver(_FlashTps61311_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_69f1827b67fa3c60\\tps61311.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_2b1296434a93c250\\tps61311.inf"))
                {
                    bSuccess = UninstallDriver(_FlashTps61311_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_2b1296434a93c250\\tps61311.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_5304b9ea99ba4ee8\\tps61311.inf"))
                {
                    bSuccess = UninstallDriver(_FlashTps61311_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\tps61311.inf_amd64_5304b9ea99ba4ee8\\tps61311.inf", out bool updatedUninstalled) && bSuccess;
                }
            }
            // Same three-folder removal for the control-logic driver; after this, every camera
            // removal has run, so the installs below start only once all of them are done.
            if (bCameraControlLogicUpdateRequired)
            {
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_8ec542ec17fb6384\\skccontroller.inf"))
                {
                    bSuccess = UninstallDriver(_ControlLogic_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_8ec542ec17fb6384\\skccontroller.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_709b120ef93002ce\\skccontroller.inf"))
                {
                    bSuccess = UninstallDriver(_ControlLogic_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_709b120ef93002ce\\skccontroller.inf", out bool updatedUninstalled) && bSuccess;
                }
                if (File.Exists("c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_e871b11ffc50363c\\skccontroller.inf"))
                {
                    bSuccess = UninstallDriver(_ControlLogic_DRIVER_DEVICE_NAME, "c:\\Windows\\System32\\DriverStore\\FileRepository\\skccontroller.inf_amd64_e871b11ffc50363c\\skccontroller.inf", out bool updatedUninstalled) && bSuccess;
                }
            }

            // Now update the camera drivers
            if (bAVCameraUpdateRequired)
            {
                // The install uses the same set choice as the version comparisons, so the
                // installed files match the version that was checked.
                bool updatedUninstalled;
                if (bUsingMay2017CameraDrivers)
                {
                    // The registry-selected set ships a longer file list that includes 32-bit
                    // companion files. It passes false as the last UpdateDriver argument, as do
                    // the other three installs from that set, while every other install passes
                    // true.
                    bSuccess = UpdateDriver(_AVCameraStream_DRIVER_DEVICE_NAME, new string[] { "iacamera64.inf", "cilkrts20_32.dll", "cilkrts20_64.dll", "cpd_component_signed.bin", "iacamera64.cat", "iacamera64.sys", "IntelDeviceMFT.dll", "IntelDeviceMFT64.dll", "IntelSocYuvCopy.dll", "IntelSocYuvCopy64.dll", "libia_cp.dll", "libia_cp64.dll", "mute.bmp", "pvl.dll", "pvl64.dll", "TPG1_INTEL_IPU_pipeCfg.bin", "TPG2_INTEL_IPU_pipeCfg.bin" }, new byte[][] { Properties.Resources.May2017_cam_iacamera64Inf, Properties.Resources.May2017_cam_cilkrts20_32, Properties.Resources.May2017_cam_cilkrts20_64, Properties.Resources.May2017_cam_cpd_comp, Properties.Resources.May2017_cam_iacamera64Cat, Properties.Resources.May2017_cam_iacamera64Sys, Properties.Resources.May2017_cam_deivceMft, Properties.Resources.May2017_cam_deivceMft64, Properties.Resources.May2017_cam_SocYuvCopy, Properties.Resources.May2017_cam_SocYuvCopy64, Properties.Resources.May2017_cam_libia_cp, Properties.Resources.May2017_cam_libia_cp64, Properties.Resources.May2017_cam_muteBmp, Properties.Resources.May2017_cam_pvlDll, Properties.Resources.May2017_cam_pvl64Dll, Properties.Resources.May2017_cam_tpg1_ipu, Properties.Resources.May2017_cam_tpg2_ipu }, out updatedUninstalled, false) && bSuccess;
                }
                else
                {
                    // The default set carries only the 64-bit files.
                    bSuccess = UpdateDriver(_AVCameraStream_DRIVER_DEVICE_NAME, new string[] { "iacamera64.inf", "cilkrts20_64.dll", "cpd_component_signed.bin", "iacamera64.cat", "iacamera64.sys", "IntelDeviceMFT64.dll", "IntelSocYuvCopy64.dll", "libia_cp64.dll", "mute.bmp", "pvl64.dll", "TPG1_INTEL_IPU_pipeCfg.bin", "TPG2_INTEL_IPU_pipeCfg.bin" }, new byte[][] { Properties.Resources.Nov2017_cam_iacamera64Inf, Properties.Resources.Nov2017_cam_cilkrts20_64, Properties.Resources.Nov2017_cam_cpd_comp, Properties.Resources.Nov2017_cam_iacamera64Cat, Properties.Resources.Nov2017_cam_iacamera64Sys, Properties.Resources.Nov2017_cam_deivceMft64, Properties.Resources.Nov2017_cam_SocYuvCopy64, Properties.Resources.Nov2017_cam_libia_cp64, Properties.Resources.Nov2017_cam_muteBmp, Properties.Resources.Nov2017_cam_pvl64Dll, Properties.Resources.Nov2017_cam_tpg1_ipu, Properties.Resources.Nov2017_cam_tpg2_ipu }, out updatedUninstalled, true) && bSuccess;
                }
                // A reset is requested unconditionally for each camera group, unlike the other
                // packages, which check updatedUninstalled.
                bResetRequired = true;
            }
            if (bCameraISPUpdateRequired)
            {
                bool updatedUninstalled;
                if (bUsingMay2017CameraDrivers)
                {
                    bSuccess = UpdateDriver(_ISP_DRIVER_DEVICE_NAME, new string[] { "iaisp64.inf", "iaisp64.cat", "iaisp64.sys" }, new byte[][] { Properties.Resources.May2017_cam_IspInf, Properties.Resources.May2017_cam_IspCat, Properties.Resources.May2017_cam_IspSys }, out updatedUninstalled, false) && bSuccess;
                }
                else
                {
                    bSuccess = UpdateDriver(_ISP_DRIVER_DEVICE_NAME, new string[] { "iaisp64.inf", "iaisp64.cat", "iaisp64.sys" }, new byte[][] { Properties.Resources.Nov2017_cam_IspInf, Properties.Resources.Nov2017_cam_IspCat, Properties.Resources.Nov2017_cam_IspSys }, out updatedUninstalled, true) && bSuccess;
                }
                // Same unconditional reset for the ISP driver.
                bResetRequired = true;
            }
            if (bCameraFlashDriverUpdateRequired)
            {
                bool updatedUninstalled;
                if (bUsingMay2017CameraDrivers)
                {
                    bSuccess = UpdateDriver(_FlashTps61311_DRIVER_DEVICE_NAME, new string[] { "tps61311.inf", "tps61311.cat", "tps61311.sys" }, new byte[][] { Properties.Resources.May2017_cam_tps61311Inf, Properties.Resources.May2017_cam_tps61311Cat, Properties.Resources.May2017_cam_tps61311Sys }, out updatedUninstalled, false) && bSuccess;
                }
                else
                {
                    bSuccess = UpdateDriver(_FlashTps61311_DRIVER_DEVICE_NAME, new string[] { "tps61311.inf", "tps61311.cat", "tps61311.sys" }, new byte[][] { Properties.Resources.Nov2017_cam_tps61311Inf, Properties.Resources.Nov2017_cam_tps61311Cat, Properties.Resources.Nov2017_cam_tps61311Sys }, out updatedUninstalled, true) && bSuccess;
                }
                // Same unconditional reset for the flash driver.
                bResetRequired = true;
            }
            if (bCameraControlLogicUpdateRequired)
            {
                bool updatedUninstalled;
                if (bUsingMay2017CameraDrivers)
                {
                    bSuccess = UpdateDriver(_ControlLogic_DRIVER_DEVICE_NAME, new string[] { "skccontroller.inf", "skccontroller.cat", "skccontroller.sys" }, new byte[][] { Properties.Resources.May2017_cam_SkcControllerInf, Properties.Resources.May2017_cam_SkcControllerCat, Properties.Resources.May2017_cam_SkcControllerSys }, out updatedUninstalled, false) && bSuccess;
                }
                else
                {
                    bSuccess = UpdateDriver(_ControlLogic_DRIVER_DEVICE_NAME, new string[] { "skccontroller.inf", "skccontroller.cat", "skccontroller.sys" }, new byte[][] { Properties.Resources.Nov2017_cam_SkcControllerInf, Properties.Resources.Nov2017_cam_SkcControllerCat, Properties.Resources.Nov2017_cam_SkcControllerSys }, out updatedUninstalled, true) && bSuccess;
                }
                // Same unconditional reset for the control-logic driver.
                bResetRequired = true;
            }

            // The host-bridge package consists only of an INF and a catalog.
            if (bApolloLakeSystemUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_ProcHostBridge_DRIVER_DEVICE_NAME, new string[] { "apollolakesystem.inf", "ApolloLake.cat" }, new byte[][] { Properties.Resources.int_ApolloLakeSystemInf, Properties.Resources.int_ApolloLakeCat }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // ISH driver changes also need the keypad helper stopped. This is skipped when the
            // keypad step above or the caller already stopped it, so the helper is stopped at most
            // once per call.
            if ((bISHMiniportUpdateRequired || bISHBusDriverUpdateRequired || bISHUpdateRequired) && !bRestartKeypadHelper)
            {
                StopApp("M2AppKeypadHelper.exe");
                bRestartKeypadHelper = true;
                Thread.Sleep(500);
            }

            // The ISH packages are installed in order: miniport, then bus driver, then the main
            // ISH driver.
            if (bISHMiniportUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_ISH_MINIPORT_DRIVER_DEVICE_NAME, new string[] { "HID_PCI.inf", "HID_PCI.cat", "HID_PCI.sys" }, new byte[][] { Properties.Resources.ISH_HID_PCIInf, Properties.Resources.ISH_HID_PCICat, Properties.Resources.ISH_HID_PCISys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }
            if (bISHBusDriverUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_ISH_BUS_DRIVER_DEVICE_NAME, new string[] { "ISH_BusDriver.inf", "ISH_BusDriver.cat", "ISH_BusDriver.sys" }, new byte[][] { Properties.Resources.ISH_BusDriverInf, Properties.Resources.ISH_BusDriverCat, Properties.Resources.ISH_BusDriverSys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }
            // Reached only when the store-folder check found no ISH package and, for older boards,
            // the revision test left the flag set.
            if(bISHUpdateRequired)
            {
                bool updatedUninstalled;
                // This call uses the _TRIM name constant as the device name, not a name used in
                // the scan comparisons.
                bSuccess = UpdateDriver(_ISH_DRIVER_DEVICE_NAME_TRIM, new string[] { "ISH.inf", "ISH.cat", "ISH.sys" }, new byte[][] { Properties.Resources.ISHInf, Properties.Resources.ISHCat, Properties.Resources.ISHSys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The serial-bus Bluetooth package is installed only for btType 1. Its 45 .hcd names
            // pair by position with bt_hcd1 through bt_hcd45, giving 49 entries in each array
            // together with the INF, the catalog and the two .sys files.
            if (bBroadcomBtUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver("BroadcomBT Driver", new string[] { "BtwSerialBus.inf", "BCM43241B0_002.001.013.0073.0076.hcd", "BCM4324B3_002.004.006.0130.0131.hcd", "BCM4324B3_002.004.006.0130.0132.hcd", "BCM4324B3_002.004.006.0130.0133.hcd", "BCM4324B3_002.004.006.0130.0134.hcd", "BCM4324B3_002.004.006.0130.0135.hcd", "BCM4324B3_002.004.006.0130.0138.hcd", "BCM4324B3_002.004.006.0130.0141.hcd", "BCM4324B3_002.004.006.0130.0143.hcd", "BCM4324B3_002.004.006.0130.0148.hcd", "BCM4324B3_002.004.006.0130.0150.hcd", "BCM4324B3_002.004.006.0130.0161.hcd", "BCM4324B5_002.006.006.0601.1170.hcd", "BCM4330B1_002.001.003.0967.0970.hcd", "BCM4330B1_002.001.003.0967.0972.hcd", "BCM4330B1_002.001.003.0967.0973.hcd", "BCM4330B1_002.001.003.0967.0976.hcd", "BCM4330B1_002.001.003.0967.0978.hcd", "BCM4330B1_002.001.003.0967.0979.hcd", "BCM4330B1_002.001.003.0967.0982.hcd", "BCM4330B1_002.001.003.0967.0991.hcd", "BCM4330B1_002.001.003.0967.0992.hcd", "BCM4330B1_002.001.003.0967.0993.hcd", "BCM4330B1_002.001.003.0967.1024.hcd", "BCM4330B1_002.001.003.0967.1320.hcd", "BCM4330B1_002.001.003.0967.1321.hcd", "BCM4330B1_002.001.003.1227.1237.hcd", "BCM4330B1_002.001.003.1313.1316.hcd", "BCM43341B0_002.001.014.0122.0176.hcd", "BCM4343A0_001.001.034.0055.0213.hcd", "BCM4343A1_001.002.009.0034.0124.hcd", "BCM4343A1_001.002.009.0034.0210.hcd", "BCM4343A1_001.002.009.0034.0211.hcd", "BCM4343A1_001.002.009.0034.0212.hcd", "BCM4345C0_003.001.025.0128.0197.hcd", "BCM4356A2_001.003.015.0041.0084.hcd", "BCM4356A2_001.003.015.0041.0089.hcd", "BCM4356A2_001.003.015.0041.0148.hcd", "BCM4356A2_001.003.015.0049.0140.hcd", "BCM4356A2_001.003.015.0049.0227.hcd", "BCM4356A2_001.003.015.0082.0243.hcd", "BCM4356A2_001.003.015.0082.0253.hcd", "BCM4356A2_001.003.015.0092.0273.hcd", "BCM4356A2_001.003.015.0094.0286.hcd", "BCM4356A2_001.003.015.0102.0307.hcd", "btwampfl.sys", "btwserialbus-x64.cat", "BtwSerialBus.sys" }, new byte[][] { Properties.Resources.bt_BtwSerialBusInf, Properties.Resources.bt_hcd1, Properties.Resources.bt_hcd2, Properties.Resources.bt_hcd3, Properties.Resources.bt_hcd4, Properties.Resources.bt_hcd5, Properties.Resources.bt_hcd6, Properties.Resources.bt_hcd7, Properties.Resources.bt_hcd8, Properties.Resources.bt_hcd9, Properties.Resources.bt_hcd10, Properties.Resources.bt_hcd11, Properties.Resources.bt_hcd12, Properties.Resources.bt_hcd13, Properties.Resources.bt_hcd14, Properties.Resources.bt_hcd15, Properties.Resources.bt_hcd16, Properties.Resources.bt_hcd17, Properties.Resources.bt_hcd18, Properties.Resources.bt_hcd19, Properties.Resources.bt_hcd20, Properties.Resources.bt_hcd21, Properties.Resources.bt_hcd22, Properties.Resources.bt_hcd23, Properties.Resources.bt_hcd24, Properties.Resources.bt_hcd25, Properties.Resources.bt_hcd26, Properties.Resources.bt_hcd27, Properties.Resources.bt_hcd28, Properties.Resources.bt_hcd29, Properties.Resources.bt_hcd30, Properties.Resources.bt_hcd31, Properties.Resources.bt_hcd32, Properties.Resources.bt_hcd33, Properties.Resources.bt_hcd34, Properties.Resources.bt_hcd35, Properties.Resources.bt_hcd36, Properties.Resources.bt_hcd37, Properties.Resources.bt_hcd38, Properties.Resources.bt_hcd39, Properties.Resources.bt_hcd40, Properties.Resources.bt_hcd41, Properties.Resources.bt_hcd42, Properties.Resources.bt_hcd43, Properties.Resources.bt_hcd44, Properties.Resources.bt_hcd45, Properties.Resources.bt_btwampflSys, Properties.Resources.bt_btwserialbus_x64Cat, Properties.Resources.bt_BtwSerialBusSys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The Wi-Fi package is installed only when wifiType is 3 and the scan did not find an
            // acceptable version. It bundles three router DLL, firmware and .sys variants under
            // one INF and catalog.
            if (bIntelWiFiUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_Intel_WiFi_DRIVER_DEVICE_NAME, new string[] { "Netwtw08.INF", "IntelIhvRouter08.dll", "IntelIhvRouter10.dll", "IntelIhvRouter14.dll", "Netwfw08.dat", "Netwfw10.dat", "Netwfw14.dat", "netwtw08.cat", "NETwtw08.sys", "NETwtw10.sys", "NETwtw14.sys" }, new byte[][] { Properties.Resources.Netwtw08_INF, Properties.Resources.IntelIhvRouter08_dll, Properties.Resources.IntelIhvRouter10_dll, Properties.Resources.IntelIhvRouter14_dll, Properties.Resources.Netwfw08_dat, Properties.Resources.Netwfw10_dat, Properties.Resources.Netwfw14_dat, Properties.Resources.netwtw08_cat, Properties.Resources.NETwtw08_sys, Properties.Resources.NETwtw10_sys, Properties.Resources.NETwtw14_sys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The USB Bluetooth package is installed only when btType is 3 and the scan did not
            // find an acceptable version.
            if (bIntelBtUpdateRequired)
            {
                bool updatedUninstalled;
                bSuccess = UpdateDriver(_Intel_BT_DRIVER_DEVICE_NAME, new string[] { "ibtusb.inf", "ibtusb.cat", "ibtusb.sys" }, new byte[][] { Properties.Resources.ibtusb_inf, Properties.Resources.ibtusb_cat, Properties.Resources.ibtusb_sys }, out updatedUninstalled, true) && bSuccess;
                if (updatedUninstalled)
                {
                    bResetRequired = true;
                }
            }

            // The result is false if the WMI scan, the tray-icon registry write, or any install or
            // uninstall call reported failure; a failed camera-selector read does not count.
            return bSuccess;
        }
    }
}
