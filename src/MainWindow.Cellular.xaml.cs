/*
 * Queries and adjusts the cellular modem. The modem type comes from a native call and the
 * installed driver package from WMI; other methods toggle the download-mode device and a Windows
 * service, set the USB composition with a bundled tool, and remove conflicting apps. The modem is
 * also driven over its AT port to set SIM fallback, compare APNs with Windows' profiles and rank
 * antenna signal in factory test mode. GetCellPackage reads the cellType field, so the type must
 * be stored first. The AT methods share the COM port and the responses queue: EnableSimFallback
 * opens and closes the port itself, while CheckApnSettings and CheckForAntennaConnections expect
 * it already open. Waits use Thread.Sleep and block their thread, and NotifyCellularIssue goes
 * through the Dispatcher so it can be called from a worker thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;

namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Matched with ==, so the lookups in IsModemFwUpdating and SetSwiService are exact and
        /// case-sensitive.
        /// </summary>
        private const string SWI_SERVICE_NAME = "SwiService";

        /// <summary>
        /// Modem type from M3DllInfo.dll. A failed query reads as no cell modem.
        /// </summary>
        private UInt16 GetCellType()
        {
            ushort type = 0;
            // The native call fills type through the ref argument, and a false return is logged as
            // a failed read; type starts at 0 so a defined value is passed in.
            if (!NativeMethods.GetCellType(ref type))
            {
                LogMessage("Failed to read cell modem type");
                // Unknown is 0, which EnableSimFallback treats as no modem and skips its work.
                return (UInt16)CellType.Unknown;
            }
            // On success the raw code is returned unchecked, so a value outside the CellType
            // members passes through; CheckForAntennaConnections builds an empty model name for
            // such a value.
            return type;
        }

        /// <summary>
        /// The modem driver package that is installed, told apart by the build in the third field
        /// of the driver version.
        /// </summary>
        private CellPackage GetCellPackage()
        {
            // Unknown stays the answer if no matching driver has a recognised build; on an
            // exception, whatever was found before it is returned.
            CellPackage package = CellPackage.Unknown;
            // patchInf below depends on the cellType field, so the type must be stored before this
            // runs; any value but TypeEM7430, Unknown included, picks the 7455 inf.
            try
            {
                // The first file of the patch's package lists, lower-cased as the driver store
                // names its folders.
                string patchInf = (cellType == (UInt16)CellType.TypeEM7430) ? "swsd007430ijuniper.inf" : "swsd007455ijuniper.inf";
                using ManagementObjectSearcher driverSearcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
                using ManagementObjectCollection drivers = driverSearcher.Get();
                foreach (ManagementObject driver in drivers)
                {
                    // Example: a DriverVersion of 10.0.5048.2 splits into four fields, and field 2
                    // is "5048", which gives _5048.
                    string[] version = GetProperty(driver["DriverVersion"]).Split('.');
                    // The modem's composite parent matches too, with a Windows driver build that
                    // names no package, so the search goes on past it.
                    if (!GetProperty(driver["DeviceID"]).StartsWith(CELLULAR_HW_ID_BEGIN) || (version.Length < 3))
                    {
                        // Other devices, and versions with fewer than three fields, are skipped
                        // before version[2] is read.
                        continue;
                    }
                    // For build 5223 the driver store is searched for a folder whose name starts
                    // with patchInf: found gives _5223, absent gives _5223wu. Any other third
                    // field leaves package at Unknown and the loop moves on.
                    if (version[2] == "5002")
                    {
                        package = CellPackage._5002;
                    }
                    else if (version[2] == "5048")
                    {
                        package = CellPackage._5048;
                    }
                    else if (version[2] == "5223")
                    {
                        package = (Directory.GetDirectories(@"c:\Windows\System32\DriverStore\FileRepository", patchInf + "*").Length > 0) ?
                            CellPackage._5223 : CellPackage._5223wu;
                    }
                    // The first driver with a recognised build decides; later drivers can't change
                    // the answer.
                    if (package != CellPackage.Unknown)
                    {
                        break;
                    }
                }
                // The result is only logged and returned; WaitForPackageRegistryUpdate is the one
                // that stores it in cellPackage.
                LogMessage("Cell driver package: " + package);
            }
            catch (Exception ex)
            {
                LogMessage("Exception getting cell driver package: " + ex.Message);
            }
            return package;
        }

        private void WaitForPackageRegistryUpdate(CellPackage package)
        {
            // j counts seconds in steps of 5, one poll and one 5 s sleep per step, so polling
            // lasts about MAX_PROGRESS_MINOR_VALUE seconds plus query time; if that value were
            // 100, there would be 20 polls.
            for (int j = 0; j < MAX_PROGRESS_MINOR_VALUE; j += 5)
            {
                // Each poll overwrites the cellPackage field, so after a timeout it holds the last
                // package seen, not the one asked for.
                cellPackage = GetCellPackage();
                if (cellPackage == package)
                {
                    LogMessage("Cell driver package {0} is registered", package.ToString());
                    return;
                }
                Thread.Sleep(5000);
            }
            // A timeout is only logged; the caller gets no signal and goes on.
            LogMessage("Timed out waiting for cell driver package {0} to register", package.ToString());
        }

        private bool IsModemFwUpdating()
        {
            // IsQdloaderEnabled is checked first, so the service list is read only when it returns
            // true; a service that is absent or not running counts as not updating.
            return IsQdloaderEnabled() &&
                ServiceController.GetServices().Any(s => (s.ServiceName == SWI_SERVICE_NAME) && (s.Status == ServiceControllerStatus.Running));
        }

        /// <summary>
        /// Starts or stops the SWI service. A service that is not installed counts as done.
        /// </summary>
        private bool SetSwiService(bool bEnable)
        {
            try
            {
                // Searching the installed services yields null for a missing service, where a
                // controller built from the name would throw on its first status read.
                ServiceController swi = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SWI_SERVICE_NAME);
                if (swi == null)
                {
                    LogMessage("{0} is not installed", SWI_SERVICE_NAME);
                    return true;
                }
                using (swi)
                {
                    ServiceControllerStatus wanted = bEnable ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    // Nothing is started or stopped when the service is already in the wanted
                    // state; the same message is logged either way.
                    if (swi.Status != wanted)
                    {
                        if (bEnable)
                        {
                            swi.Start();
                        }
                        else
                        {
                            swi.Stop();
                        }
                        // WaitForStatus throws a timeout exception after 30 s, and the catch turns
                        // that into false; a Start or Stop that throws ends the same way.
                        swi.WaitForStatus(wanted, TimeSpan.FromSeconds(30));
                    }
                    LogMessage("{0} is {1}", SWI_SERVICE_NAME, wanted.ToString());
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception setting " + SWI_SERVICE_NAME + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Disables or enables the modem's download-mode device.
        /// </summary>
        private bool SetCellQdloaderDriver(bool bEnable)
        {
            bool bSuccess = false;
            try
            {
                using ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
                using ManagementObjectCollection devices = deviceSearcher.Get();
                foreach (ManagementObject device in devices)
                {
                    // Only the first device whose DeviceID has this prefix is touched.
                    if (GetProperty(device["DeviceID"]).StartsWith(CELLULAR_HW_ID_QD_BEGIN))
                    {
                        // The one argument receives the method's rebootNeeded out value.
                        bSuccess = (0 == Convert.ToUInt32(device.InvokeMethod(bEnable ? "Enable" : "Disable", new object[1])));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception setting cell Qdloader driver: " + ex.Message);
            }
            string action = bEnable ? "enable" : "disable";
            // action plus "d" gives "enabled" or "disabled" for the success message.
            LogMessage(bSuccess ? ("Cell Qdloader driver " + action + "d") : ("Failed to " + action + " cell Qdloader driver"));
            return bSuccess;
        }

        /// <summary>
        /// Waits for a rebooting modem to leave the bus, then for its AT port to come back.
        /// </summary>
        private void WatchModemReboot()
        {
            // Phase one makes up to six checks, 5 s apart (j = 0, 5 … 25), about 30 s in all, for
            // the MBIM port to disappear.
            bool bLeft = false;
            for (int j = 0; j < 30; j += 5)
            {
                if (!IsMbimPortEnabled())
                {
                    bLeft = true;
                    break;
                }
                Thread.Sleep(5000);
            }
            LogMessage(bLeft ? "Cell modem left the bus to reboot" : "Cell modem did not leave the bus to reboot");
            // Phase two runs even if the modem never left, so for a modem that did not reboot it
            // returns on the first check while the AT port is present.
            for (int j = 0; j < MAX_PROGRESS_MINOR_VALUE; j += 5)
            {
                if (IsAtPortEnabled())
                {
                    LogMessage("Cell modem AT port is back");
                    return;
                }
                Thread.Sleep(5000);
            }
            // Neither outcome is returned; callers learn of a failure only from the log.
            LogMessage("Cell modem AT port did not come back after reboot");
        }

        /// <summary>
        /// Without an AT port AT!USBCOMP can't be sent, so SetUsbComp.exe sets the composition
        /// through the modem's other interface.
        /// </summary>
        private bool EnableAtDmPorts()
        {
            bool bSuccess = false;
            // Fixed folder under the temp path; a folder left from an earlier run is reused and
            // its files overwritten.
            string tmpFolderPath = Path.Combine(Path.GetTempPath(), "USBCOMP");
            try
            {
                Directory.CreateDirectory(tmpFolderPath);
                File.WriteAllBytes(Path.Combine(tmpFolderPath, "GobiApi.dll"), Properties.Resources.cUsbComp_GobiApiDll);
                // GobiApi.dll is written beside the exe so the tool can load it from its own
                // folder.
                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SetUsbComp.exe"), Properties.Resources.cUsbComp_SetUsbCompExe);

                LogMessage("Enabling cell modem AT and DM ports");
                Process setUsbComp = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(tmpFolderPath, "SetUsbComp.exe"),
                        // Composition 8 is DM, NMEA, AT and MBIM; DisableNmeaPort drops NMEA in a
                        // later pass.
                        Arguments = "8",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                setUsbComp.Start();
                // The wait is limited to 60 s; a timeout logs an error and leaves bSuccess false.
                if (setUsbComp.WaitForExit(60 * 1000))
                {
                    LogMessage("SetUsbComp.exe exit code = " + setUsbComp.ExitCode);
                    // Only exit code 0 counts as success.
                    bSuccess = (0 == setUsbComp.ExitCode);
                }
                else
                {
                    LogMessage("Error waiting for SetUsbComp.exe");
                }
                setUsbComp.Dispose();
            }
            catch (Exception pe)
            {
                LogMessage("Exception enabling cell AT and DM ports: " + pe.Message);
            }
            finally
            {
                // Cleanup runs after success, failure and exception alike; a delete that fails,
                // for example while a file is still in use, is ignored and the folder stays.
                if (Directory.Exists(tmpFolderPath))
                {
                    try
                    {
                        Directory.Delete(tmpFolderPath, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Uninstalls the Skylight connection manager, which fights the patch for the modem.
        /// </summary>
        private bool RemoveSkylightApp()
        {
            try
            {
                // Stays empty when no matching entry is found.
                string uninstallString = "";
                // Both registry views are scanned because 32-bit installers register under the
                // WOW6432Node view. The DisplayName match is a case-sensitive substring test, and
                // when several entries match, the last one read wins, with the 32-bit view read
                // last.
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        using (RegistryKey uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
                        {
                            foreach (string appKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (RegistryKey appKey = uninstallKey.OpenSubKey(appKeyName, false))
                                {
                                    if (GetProperty(appKey.GetValue("DisplayName")).Contains("Skylight"))
                                    {
                                        uninstallString = GetProperty(appKey.GetValue("UninstallString"));
                                    }
                                }
                            }
                        }
                    }
                }
                // Nothing to remove counts as success, so the caller goes on.
                if (uninstallString.Equals(""))
                {
                    LogMessage("Skylight app is not installed");
                    return true;
                }

                LogMessage("Uninstalling Skylight app");
                // Passive installs show no prompts.
                if (!bPassiveInstall)
                {
                    MessageBox.Show(Translate(uninstall_skylight));
                }
                // The path may be quoted and may hold spaces; the arguments follow ".exe".
                int exeEnd = uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                Process process = new Process();
                process.StartInfo.FileName = uninstallString.Substring(0, exeEnd).Trim('"');
                process.StartInfo.Arguments = uninstallString.Substring(exeEnd).TrimStart('"').Trim();
                process.Start();
                // Disposing only frees the handle; the uninstaller keeps running.
                process.Dispose();

                // Gives the uninstaller time to start its Au_ copy before the process list is
                // read.
                Thread.Sleep(3 * 1000);

                // The uninstaller hands over to a copy of itself named Au_.
                Process[] executingUi = Process.GetProcessesByName("Au_");
                // Exactly one Au_ process is waited on with no time limit. With none or several,
                // the user is asked to press OK when done; in passive mode the method returns at
                // once.
                if (1 == executingUi.Length)
                {
                    executingUi[0].WaitForExit();
                }
                else if (!bPassiveInstall)
                {
                    MessageBox.Show(Translate(press_ok_skylight));
                }
                return true;
            }
            catch (Exception ex)
            {
                // Registry read errors and process start errors both end here as false.
                LogMessage("Exception removing Skylight app: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the deprecated modem tool that earlier patches installed, with its shortcuts.
        /// </summary>
        private bool RemoveMs3ModemApp()
        {
            // The running tool is stopped first so that its exe can be deleted.
            StopApp("M3AppModem.exe");
            bool bRetVal = DeleteIfExist(Path.Combine(dorneBexFolder, "M3AppModem.exe"));
            // Each deletion runs even after an earlier one failed, because the call comes before
            // && bRetVal and short-circuiting never skips it; the result is true only if all three
            // succeed.
            bRetVal = DeleteIfExist(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonPrograms), "MS3 Modem Tool.lnk")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonDesktopDirectory), "MS3 Modem Tool.lnk")) && bRetVal;
            return bRetVal;
        }

        /// <summary>
        /// Marks the cellular work as failed and shows the issue, with its advice and link when
        /// info is given, in the cellular panel under any earlier notice.
        /// </summary>
        private void NotifyCellularIssue(string issue, string info)
        {
            // Any reported issue marks the whole cellular step failed; nothing here sets it back
            // to true.
            bCellularSuccess = false;
            string issueText = Translate(issue);
            LogMessage(issueText);
            // Invoke is synchronous, so a worker thread calling this waits until the panel has
            // been updated.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                pngCellularTextOk.Visibility = Visibility.Collapsed;
                pngCellularTextWarning.Visibility = Visibility.Visible;
                // Issues pile up: a second issue goes on a new line, so titles "A" then "B" show
                // as two lines.
                tbCellularTextTitle.Text += ((tbCellularTextTitle.Text.Length > 0) ? Environment.NewLine : "") + issueText;
                tbCellularTextTitle.Visibility = Visibility.Visible;
                // An empty info adds only the title and leaves the advice text and link as they
                // were.
                if (!info.Equals(""))
                {
                    tbCellularTextInfo.Text += ((tbCellularTextInfo.Text.Length > 0) ? Environment.NewLine : "") + Translate(info);
                    tbCellularTextInfo.Visibility = Visibility.Visible;
                    runLearnMore.Text = Translate(learn_more);
                    tbLearnMore.Visibility = Visibility.Visible;
                }
            }));
        }

        /// <summary>
        /// Lets the modem choose its carrier image from the SIM, falling back to the generic one.
        /// A changed setting reboots the modem so it holds for the SIM and APN checks.
        /// </summary>
        private bool EnableSimFallback()
        {
            // With no modem there is nothing to set, and that counts as success.
            if (cellType == (UInt16)CellType.Unknown)
            {
                return true;
            }
            // Needs the AT port to be present and to open under comPortNameAt.
            if (!(IsAtPortEnabled() && OpenComPort(comPortNameAt)))
            {
                LogMessage("Unable to connect to cell modem to enable SIM fallback");
                return false;
            }

            bool bSuccess = false;
            string preferredCarrier = "";
            // Each command must answer OK in turn; the query's reply lines are then taken from the
            // responses queue that ReadLineComPort fills.
            if (AtCommandWithOk("AT") && AtCommandWithOk("AT!ENTERCND=\"A710\"") && WriteComPort("AT!IMPREF?"))
            {
                // Ends at OK, or when ReadLineComPort returns false, which leaves bSuccess false.
                while (true == ReadLineComPort())
                {
                    string response = (string)responses.Dequeue();
                    if (response.Contains("preferred carrier name:"))
                    {
                        // Example: "preferred carrier name: GENERIC" gives "GENERIC", the text
                        // after the first colon, trimmed.
                        preferredCarrier = response.Substring(response.IndexOf(':') + 1).Trim();
                    }
                    else if (response.Equals("OK"))
                    {
                        bSuccess = true;
                        break;
                    }
                }
            }

            // When the setting is already AUTO-SIM or the query failed, the port is closed with no
            // change and no reboot.
            if (bSuccess && !preferredCarrier.Equals("AUTO-SIM"))
            {
                LogMessage("Enabling cell SIM fallback, preferred carrier was " + preferredCarrier);
                // The reboot is requested only if the set command answers OK.
                bSuccess = AtCommandWithOk("AT!IMPREF=\"AUTO-SIM\"") && RebootModem();
                // The port is closed before WatchModemReboot, which waits for the modem to leave
                // the bus and for its AT port to come back.
                CloseComPort();
                if (bSuccess)
                {
                    WatchModemReboot();
                }
            }
            else
            {
                CloseComPort();
            }
            LogMessage(bSuccess ? "Cell SIM fallback is enabled" : "Failed to enable cell SIM fallback");
            return bSuccess;
        }

        /// <summary>
        /// False only when the modem's APN and Windows' profile APNs are both known and none
        /// matches.
        /// </summary>
        private bool CheckApnSettings()
        {
            // Expects the AT port already open; this method neither opens nor closes it. An empty
            // modemApn means the modem's APN is unknown.
            string modemApn = "";
            if (AtCommandWithOk("AT") && WriteComPort("AT+CGDCONT?"))
            {
                while (true == ReadLineComPort())
                {
                    string response = (string)responses.Dequeue();
                    // Only context 1 is read; other contexts and other lines are skipped.
                    if (response.StartsWith("+CGDCONT: 1,"))
                    {
                        // +CGDCONT: 1,"<type>","<apn>",...
                        string[] pieces = response.Split('"');
                        // Example: +CGDCONT: 1,"IPV4V6","internet" split on quotes gives +CGDCONT:
                        // 1, then IPV4V6, then a comma, then internet, so pieces[3] is "internet";
                        // fewer than four pieces leave the APN empty.
                        if (pieces.Length >= 4)
                        {
                            modemApn = pieces[3];
                        }
                    }
                    else if (response.Equals("OK"))
                    {
                        break;
                    }
                }
            }

            List<string> windowsApns = new List<string>();
            try
            {
                string profilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\WwanSvc\Profiles");
                // Every AccessString in every profile file is collected, whichever profile it
                // belongs to.
                foreach (string profileFile in Directory.GetFiles(profilesPath, "*.xml"))
                {
                    XmlDocument profile = new XmlDocument();
                    profile.Load(profileFile);
                    foreach (XmlNode accessString in profile.GetElementsByTagName("AccessString"))
                    {
                        windowsApns.Add(accessString.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing folder or unreadable XML stops the scan, but the APNs read before it
                // are kept.
                LogMessage("Exception reading mobile broadband profiles: " + ex.Message);
            }

            LogMessage("Cell modem APN: " + modemApn);
            LogMessage("Windows mobile broadband APN: " + String.Join(", ", windowsApns));
            // Example: a modem APN "Internet" matches a profile APN "internet" because case is
            // ignored; an empty modem APN or no profiles at all returns true, since there is
            // nothing to compare.
            return modemApn.Equals("") || (windowsApns.Count == 0) ||
                windowsApns.Any(apn => apn.Equals(modemApn, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Measures both antenna ports on each LTE band of the modem in factory test mode and
        /// returns the best rank found.
        /// </summary>
        private AntennaRank CheckForAntennaConnections(UInt16 cellType)
        {
            // The parameter hides the cellType field, so the model comes from the caller's value;
            // any value other than the two known types gives an empty model name.
            string model = (cellType == (UInt16)CellType.TypeEM7455) ? "EM7455" :
                (cellType == (UInt16)CellType.TypeEM7430) ? "EM7430" : "";
            LogMessage("Test cell antenna connections");
            // The chain stops at the first command that fails; IsModemTestMode then confirms that
            // the mode actually switched.
            if (!(AtCommandWithOk("AT") && AtCommandWithOk("AT!ENTERCND=\"A710\"") && AtCommandWithOk("AT!DAFTMACT") && IsModemTestMode()))
            {
                LogMessage("Failed to put cell modem in test mode");
                // Returns before any band is tried, without sending the deactivate command below.
                return AntennaRank.INCONCLUSIVE;
            }

            // A new status is INCONCLUSIVE, the lowest rank.
            AntennaStatus best = new AntennaStatus();
            foreach (LteBand band in new LteModem(model))
            {
                AntennaStatus status = new AntennaStatus();
                // The order is band, the two bandwidth commands, channel, then the AGC query. If
                // any command fails, the read is skipped and the band keeps an empty status, which
                // is still logged and compared.
                if (AtCommandWithOk("AT!DASBAND=" + band.getDasBand()) &&
                    AtCommandWithOk("AT!DALSTXBW=2") &&
                    AtCommandWithOk("AT!DALSRXBW=2") &&
                    AtCommandWithOk("AT!DASCHAN=" + band.getDasChan()) &&
                    WriteComPort("AT!DALGAVGAGC=" + band.getDasChan() + ",0"))
                {
                    while (true == ReadLineComPort())
                    {
                        // "Rx0:  AGC: -94.5 dBm ..."
                        string[] pieces = ((string)responses.Dequeue()).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if ((pieces.Length == 1) && pieces[0].Equals("OK"))
                        {
                            break;
                        }
                        // A port whose value can't be read stays 0, which AntennaStatus takes as no reading.
                        double rssi;
                        // InvariantCulture parses the decimal point the same way under any Windows
                        // locale.
                        if ((pieces.Length >= 3) && pieces[1].Equals("AGC:") &&
                            double.TryParse(pieces[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rssi))
                        {
                            if (pieces[0].Equals("Rx0:"))
                            {
                                status.SetRssi0(rssi);
                            }
                            else if (pieces[0].Equals("Rx1:"))
                            {
                                status.SetRssi1(rssi);
                            }
                        }
                    }
                }
                LogMessage("LTE band " + band.getBand() + ": Rx0 " + status.GetRssi0String() + " dBm, Rx1 " +
                    status.GetRssi1String() + " dBm, " + status.ToString());
                // The comparison is strictly greater, so on an equal rank the earlier band stays.
                if (status > best)
                {
                    best = status;
                }
            }

            // Test mode is left once every band is done; the reply is not checked, and a failed
            // return to normal mode is only logged.
            AtCommandWithOk("AT!DAFTMDEACT");
            if (!IsModemNormalMode())
            {
                LogMessage("Cell modem did not return to normal mode");
            }
            return best.GetRank();
        }
    }
}
