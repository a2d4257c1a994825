/*
 * Runs the patch update off the UI thread and drives the progress bars and the on-screen log while
 * it works, sending every UI change through the Dispatcher. UpdateFilesThread works out the folder
 * paths and runs each update step in a fixed order. It then launches helper programs, records the
 * patch version in the registry on success, and reports the result or, in passive mode, exits with
 * a code. ProgressBarThread runs alongside it, and the two share showProgress and the progress
 * counter fields; the bars animate until UpdateFilesThread clears showProgress. Text sent to
 * LogMessage builds up in tbInfo, which CreateErrorLog saves to files. The nested classes hold
 * parsed version numbers, plus the LTE band table and the antenna ranking used for cellular
 * diagnostics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace MS3_Patch
{
    public partial class MainWindow : Window
    {
        // App version struct
        private class APP_VER_INFO
        {
            /// <summary>
            /// Four version parts held as plain ints; nothing in this class parses or compares
            /// them.
            /// </summary>
            public int major;
            public int minor;
            public int build;
            public int priv;
            /// <summary>
            /// Copies the four values unchanged, with no range checks.
            /// </summary>
            public APP_VER_INFO(int _major, int _minor, int _build, int _priv)
            {
                this.major = _major;
                this.minor = _minor;
                this.build = _build;
                this.priv = _priv;
            }
        }

        //  Driver date and version struct
        private class DRIVER_VER_INFO
        {
            /// <summary>
            /// The second constructor parses year, month and day from the driver date string and
            /// the four version parts from the dotted version string.
            /// </summary>
            public int year;
            public int month;
            public int day;
            public int major;
            public int minor;
            public int build;
            public int priv;
            public DRIVER_VER_INFO(int _year, int _month, int _day, int _major, int _minor, int _build, int _priv)
            {
                this.year = _year;
                this.month = _month;
                this.day = _day;
                this.major = _major;
                this.minor = _minor;
                this.build = _build;
                this.priv = _priv;
            }
            public DRIVER_VER_INFO(string driverDate, string driverVersion)
            {
                char[] delimiterChars = { '.' };
                string[] driverVerArray = driverVersion.Split(delimiterChars);
                // int.Parse turns "04" into 4, so leading zeros in the month and day are accepted.
                this.year = int.Parse(driverDate.Substring(0, 4));
                this.month = int.Parse(driverDate.Substring(4, 2));
                this.day = int.Parse(driverDate.Substring(6, 2));
                this.major = int.Parse(driverVerArray[0]);
                this.minor = int.Parse(driverVerArray[1]);
                this.build = int.Parse(driverVerArray[2]);
                this.priv = int.Parse(driverVerArray[3]);
            }
        }

        /// <summary>
        /// Each string is a lookup key equal to its own field name; the ones used below are passed
        /// to Translate to fetch displayed text, so changing a value changes which text Translate
        /// looks up.
        /// </summary>
        private static readonly string check_errors = "check_errors";
        private static readonly string could_not_delete = "could_not_delete";
        private static readonly string could_not_delete_file = "could_not_delete_file";
        private static readonly string current_os = "current_os";
        private static readonly string current_patch_level = "current_patch_level";
        private static readonly string details = "details";
        private static readonly string error = "error";
        private static readonly string only_mesa3 = "only_mesa3";
        private static readonly string os_is_newer = "os_is_newer";
        private static readonly string patch_is_newer = "patch_is_newer";
        private static readonly string patch_level_none = "patch_level_none";
        private static readonly string patch_level_update_failed = "patch_level_update_failed";
        private static readonly string patch_level_updating = "patch_level_updating";
        private static readonly string press_ok_cell = "press_ok_cell";
        private static readonly string press_ok_skylight = "press_ok_skylight";
        private static readonly string reboot_needed = "reboot_needed";
        private static readonly string save_and_close = "save_and_close";
        private static readonly string uninstall_cell_drivers = "uninstall_cell_drivers";
        private static readonly string uninstall_skylight = "uninstall_skylight";
        private static readonly string update_errors = "update_errors";
        private static readonly string update_successful = "update_successful";
        private static readonly string update_to_patch_level = "update_to_patch_level";
        private static readonly string error_getting_curr_bios = "error_getting_curr_bios";
        private static readonly string error_unsupported_bios_version = "error_unsupported_bios_version";
        private static readonly string reboot_needed_wait_for_cell_and_battery = "reboot_needed_wait_for_cell_and_battery";
        private static readonly string cell_diagnostics = "cell_diagnostics";
        private static readonly string no_sim = "no_sim";
        private static readonly string no_sim_info = "no_sim_info";
        private static readonly string mismatch_apn = "mismatch_apn";
        private static readonly string bad_antenna = "bad_antenna";
        private static readonly string disconnect_info = "disconnect_info";
        private static readonly string inconclusive_antenna = "inconclusive_antenna";
        private static readonly string fw_update_redo = "fw_update_redo";
        private static readonly string fw_update_redo_info = "fw_update_redo_info";
        private static readonly string learn_more = "learn_more";

        //  Progress bars thread
        private void ProgressBarThread()
        {
            // BeginInvoke queues the reset on the UI thread and returns at once, so the loop below
            // may start before the bars are visible.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Reset the progress bars
                progressBarMajor.Maximum = MAX_PROGRESS_MAJOR_VALUE;
                progressBarMajor.Value = 0;
                progressBarMinor.Maximum = MAX_PROGRESS_MINOR_VALUE;
                progressBarMinor.Value = 0;
                progressBars.Visibility = Visibility.Visible;
            }));

            // Run the progress bars
            while (showProgress == true)
            {
                // Two modes. If no major step has finished since the last pass, the minor bar
                // creeps slowly; otherwise it sweeps quickly to full and the new major value is
                // committed.
                if (progressMajorValue == lastProgressMajorValue)
                {
                    // On any major operation, display the minor bar without moving to simulate activity
                    Thread.Sleep(250);
                    // At 250 ms per tick, the minor bar fills in MAX_PROGRESS_MINOR_VALUE
                    // quarter-seconds while a step is still running.
                    progressMinorValue += 1;
                    // When maxx-ed out, bump up the major bar
                    if (progressMinorValue >= MAX_PROGRESS_MINOR_VALUE)
                    {
                        // Nudging the major value by one makes it differ from
                        // lastProgressMajorValue, so the next pass takes the sweep branch and then
                        // restarts the minor bar at zero.
                        ProgressMinorInc();
                    }
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // The lambda reads the field when the UI thread runs it, not when it is
                        // queued, so the bar may show a later value than this pass computed.
                        progressBarMinor.Value = progressMinorValue;
                    }));
                }
                else  // 20% less progress, but moving, movement
                {
                    // Sweeps from wherever the minor value stands up to full at 25 ms per step,
                    // and stops early if showProgress is cleared meanwhile.
                    while (progressMinorValue <= MAX_PROGRESS_MINOR_VALUE && showProgress)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            progressBarMinor.Value = progressMinorValue;
                        }));
                        Thread.Sleep(25);
                        progressMinorValue += 1;
                    }
                    // Dwell on complete progress bars
                    if (showProgress)
                    {
                        // Skipped once progress has ended so the final full-bar display is not
                        // delayed.
                        Thread.Sleep(500);
                    }
                    // Recording the major value here is what sends later passes back to the slow
                    // branch until another step completes.
                    lastProgressMajorValue = progressMajorValue;
                    progressMinorValue = 0;
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        progressBarMinor.Value = progressMinorValue;
                        progressBarMajor.Value = progressMajorValue;
                    }));
                }
            }

            // Spit out last line over 1 second
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Whatever the counters reached, both bars are forced full and hidden one second
                // later; UpdateFilesThread sleeps 1250 ms after clearing showProgress, a little
                // longer than this dwell.
                progressBarMinor.Value = MAX_PROGRESS_MINOR_VALUE;
                progressBarMajor.Value = MAX_PROGRESS_MAJOR_VALUE;
            }));
            Thread.Sleep(1000);
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                progressBars.Visibility = Visibility.Hidden;
            }));
        }
        /// <summary>
        /// Called after each major update step; it adds one MAX_PROGRESS_MAJOR_VALUE / MAJOR_STEPS
        /// share and clamps, so extra calls cannot push the bar past its maximum.
        /// </summary>
        private void ProgressMajorInc()
        {
            progressMajorValue += (MAX_PROGRESS_MAJOR_VALUE / MAJOR_STEPS);
            if (progressMajorValue > MAX_PROGRESS_MAJOR_VALUE)
            {
                // Safe guard to cap at top
                progressMajorValue = MAX_PROGRESS_MAJOR_VALUE;
            }
        }
        /// <summary>
        /// Adds a single unit, clamped at the maximum, so a long-running step still nudges the
        /// major bar each time the minor bar fills.
        /// </summary>
        private void ProgressMinorInc()
        {
            // 20% less progress, but moving, movement
            progressMajorValue += 1;
            if (progressMajorValue > MAX_PROGRESS_MAJOR_VALUE)
            {
                // Safe guard to cap at top
                progressMajorValue = MAX_PROGRESS_MAJOR_VALUE;
            }
        }

        
        // Hyperlinks
        private void HyperlinkClicked(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI goes to Process.Start for the system to open; setting
            // Handled stops the hosting WPF element from navigating itself.
            ProcessStartInfo sInfo = new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(sInfo);
            e.Handled = true;
        }

        // Main state machine thread
        private void UpdateFilesThread()
        {
            // Variables set for various criteria
            bool bRunM2AppKeypadHlprAgn = false;
            // These flags are passed by ref to the step methods, which may change them, and they
            // decide the launches, messages and exit code at the end. bBatteryMessageNeeded starts
            // true and is handed only to UpdateDrivers, the one call that can clear it.
            bool bRebootRequired = false;
            bool bBatteryMessageNeeded = true;
            bool bUpdateOk = true;

            // When bMesa3 is false the method returns before any registry, file or UI change and
            // sets no exit code.
            if (bMesa3 == false)
            {
                return;
            }

            // Migrate old versions
            try
            {
                // The 64-bit registry view is opened explicitly so the same key is reached from a
                // 32- or 64-bit process. If the key is missing, OpenSubKey yields null and the
                // resulting exception is only logged, so the update continues.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // DeleteValue with false ignores a value that is already absent; the
                    // new-format value is written again at the end only if every step succeeds.
                    using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\Juniper Systems", true))
                    {
                        // Deletes the outdated Patch Version - was a mix of text and numbers
                        subKey.DeleteValue("PatchJDate", false);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage("Exception clearing Patch Version: " + e.Message);
            }

            // Determine PF and Windows directories
            try
            {
                // ProgramW6432 names the 64-bit Program Files folder even from a 32-bit process;
                // when it is unset, the hard-coded default is used.
                programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                if (String.IsNullOrEmpty(programFiles))
                {
                    programFiles = "c:\\Program Files";
                }
            }
            catch (Exception ex)
            {
                LogMessage("Exception determining Program Files directory: " + ex.Message);
                bUpdateOk = false;
            }

            if (bUpdateOk == true)
            {
                // Determine system locations
                try
                {
                    // The Windows folder is read first so that SysWOW64 is derived from it before
                    // system32Folder is overwritten with its System32 subfolder; swapping the two
                    // Combine lines would nest SysWOW64 inside System32.
                    system32Folder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (String.IsNullOrEmpty(system32Folder))
                    {
                        system32Folder = "c:\\Windows";
                    }
                    syswow64Folder = Path.Combine(system32Folder, "SysWOW64");
                    system32Folder = Path.Combine(system32Folder, "System32");
                }
                catch (Exception ex)
                {
                    LogMessage("Exception determining Windows directory: " + ex.Message);
                    bUpdateOk = false;
                }
            }

            if (bUpdateOk == true)
            {
                // Each call comes before "&& bUpdateOk", so it still runs after an earlier
                // failure; putting bUpdateOk first would short-circuit and skip every later folder
                // and step. Nothing sets bUpdateOk back to true, so one failure marks the whole
                // run as failed.
                dorneBexFolder = Path.Combine(programFiles, "DorneBex");
                profilesFolder = Path.Combine(dorneBexFolder, "Profiles");
                bUpdateOk = CreateFolderIfNotExist(dorneBexFolder) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "de")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "es")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "fr")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "pt")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(profilesFolder) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "de")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "es")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "fr")) && bUpdateOk;
                bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "pt")) && bUpdateOk;
                // The extra language folders are created only when bSelvatro is set.
                if (bSelvatro == true)
                {
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "ja")) && bUpdateOk;
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "ko")) && bUpdateOk;
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(dorneBexFolder, "nl")) && bUpdateOk;
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "ja")) && bUpdateOk;
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "ko")) && bUpdateOk;
                    bUpdateOk = CreateFolderIfNotExist(Path.Combine(profilesFolder, "nl")) && bUpdateOk;
                }

                // M3 DLL
                bUpdateOk = UpdateInfoDllAndCerts() && bUpdateOk;
                // One ProgressMajorInc follows each of these five steps, and that increase is what
                // the progress thread watches to sweep the bars; the checks after them do not
                // advance it.
                ProgressMajorInc();

                bUpdateOk = CellularMaintenanceAlgorithm() && bUpdateOk;
                ProgressMajorInc();

                // eMMC firmware version check
                bUpdateOk = UpdateEmmcFirmware(ref bRebootRequired) && bUpdateOk;
                ProgressMajorInc();

                // Primary files as named in the installer
                bUpdateOk = UpdateAppsAndFiles(ref bRunM2AppKeypadHlprAgn) && bUpdateOk;
                ProgressMajorInc();

                // Driver install
                bUpdateOk = UpdateDrivers(ref bRebootRequired, ref bRunM2AppKeypadHlprAgn, ref bBatteryMessageNeeded) && bUpdateOk;
                ProgressMajorInc();

                // Touchscreen profile version check
                bool bRunTpApp;
                // bRunTpApp is an out value, so this call always assigns it, even when bUpdateOk
                // is already false.
                bUpdateOk = CheckTouchscreenProfileVersion(out bRunTpApp) && bUpdateOk;

                // Registry version check
                // For security always re-write registry values
                bUpdateOk = UpdateRegistry(ref bRebootRequired) && bUpdateOk;

                // UpdateKeypad if we installed new firmware or new files
                if (bRunM2AppKeypadHlprAgn == true)
                {
                    try
                    {
                        LogMessage("Starting M2AppKeypadHelper.exe");
                        // Started through explorer.exe with the helper's path as its argument and
                        // not waited on; disposing the Process object releases only this handle,
                        // not the started program.
                        Process proc1 = new Process
                        {
                            StartInfo = { FileName = @"c:\Windows\explorer.exe", Arguments = (Path.Combine(dorneBexFolder, "M2AppKeypadHelper.exe")) }
                        };
                        proc1.Start();
                        proc1.Dispose();
                    }
                    catch (Exception e)
                    {
                        LogMessage("Exception starting new M2AppKeypadHelper.exe: " + e.Message);
                        bUpdateOk = false;
                    }
                }

                // Update the current profile as necessary
                if (bRunTpApp == true)
                {
                    LogMessage("Launching touch profile app to update the current touchscreen profile");
                    try
                    {
                        // Runs the profile app with "latest nouser close" and blocks until it
                        // exits, so the patch version is written only after the profile update has
                        // finished.
                        Process p = new Process
                        {
                            StartInfo =
                            {
                                FileName = (Path.Combine(profilesFolder, "Touchscreen Profiles.exe")),
                                Arguments = "latest nouser close"
                            }
                        };
                        p.Start();
                        p.WaitForExit();
                        p.Dispose();
                    }
                    catch (Exception e)
                    {
                        LogMessage("Exception starting Touchscreen Profiles.exe: " + e.Message);
                        bUpdateOk = false;
                    }
                }

                // Only a run in which every earlier step succeeded records the new patch version;
                // a failed run leaves it unrecorded.
                if (bUpdateOk == true)
                {
                    // Mark us done
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\Juniper Systems", true))
                            {
                                // The value stored is PATCH_VERSION, a dot and PATCH_SUB_VERSION; for
                                // example, "24330.0".
                                subKey.SetValue("PatchJDate", PATCH_VERSION.ToString() + "." + PATCH_SUB_VERSION.ToString(), RegistryValueKind.String);
                                LogMessage("Patch version set to " + PATCH_VERSION.ToString() + "." + PATCH_SUB_VERSION.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogMessage("Exception updating Patch Version: " + e.Message);
                        bUpdateOk = false;
                    }
                }

                // Called whether or not the steps succeeded, after all helper launches.
                DoNotCorruptCell();

                LogMessage("Done updating");
            }

            // Clearing showProgress ends the progress thread's loop; the sleep gives it time to
            // show full bars and hide them before the result text is set.
            showProgress = false;
            // Allow the progress bars to end
            Thread.Sleep(1250);

            // Update UI
            if (bUpdateOk == true)
            {
                // Invoke waits until the UI thread has applied the result, unlike the BeginInvoke
                // calls used for logging.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    pngTopTextOk.Visibility = Visibility.Visible;
                    tbTopText.Text = Translate(update_successful);
                    tbTopText.Visibility = Visibility.Visible;
                    tbCurrentPatch.Text = Translate(current_patch_level) + PATCH_VERSION;
                }));

                // Cellular Error Condition
                if (bCellularSuccess == false)
                {
                    // A cellular failure writes the log even when the update itself succeeded,
                    // without showing the error dialog.
                    CreateErrorLog();
                }
            }
            else
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    pngTopTextError.Visibility = Visibility.Visible;
                    tbTopText.Text = Translate(update_errors);
                    tbTopText.Visibility = Visibility.Visible;
                    tbCurrentPatch.Text = Translate(patch_level_update_failed);
                }));
                // A failed update always writes the log; the dialog appears only in interactive
                // runs.
                CreateErrorLog();

                if (bPassiveInstall == false)
                {
                    MessageBox.Show(Translate(check_errors), Translate(error), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            if (bRebootRequired == true)
            {
                LogMessage("A reboot is now required");
                if (bPassiveInstall == false)
                {
                    // The non-short-circuit "|" evaluates both flags but gives the same result as
                    // "||" here; either a cell update or a pending battery message selects the
                    // longer reboot text.
                    if (bUpdateCell | bBatteryMessageNeeded)
                    {
                        MessageBox.Show(Translate(reboot_needed_wait_for_cell_and_battery));
                    }
                    else
                    {
                        MessageBox.Show(Translate(reboot_needed));
                    }
                }
            }
            if (bPassiveInstall == true)
            {
                // Passive runs report through the process exit code: 0 for success, 3010 (the
                // Windows code for success that needs a restart) when a reboot is pending, and 1
                // for any failure, which wins over a pending reboot.
                int iExitCode;
                if (bUpdateOk == true)
                {
                    if (bRebootRequired == true)
                    {
                        iExitCode = 3010;
                    }
                    else
                    {
                        iExitCode = 0;
                    }
                }
                else
                {
                    iExitCode = 1;
                }
                this.Dispatcher.Invoke((Action)(() =>
                {
                    // Shutdown is marshalled with Invoke because Application.Current belongs to
                    // the UI thread.
                    Application.Current.Shutdown(iExitCode);
                }));
            }
        }

        /// <summary>
        /// Returns true when the folder already exists or was created, and false only when
        /// CreateDirectory throws; the exception is logged, not rethrown.
        /// </summary>
        private bool CreateFolderIfNotExist(string path)
        {
            bool bResult = true;

            if (Directory.Exists(path) == false)
            {
                LogMessage("Creating {0} folder", path);
                try
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(path);
                }
                catch (Exception e)
                {
                    LogMessage("Exception creating folder {0}: " + e.Message, path);
                    bResult = false;
                }
            }

            return bResult;
        }

        // Version of LogMessage accepting 1 argument
        private void LogMessage(string baseMsg, string arg)
        {
            // If baseMsg is not a valid format for the argument, the exception is swallowed and an
            // empty line is logged instead.
            string printMsg = "";
            try
            {
                printMsg = String.Format(baseMsg, arg);
            }
            catch (Exception) { }
            LogMessage(printMsg);
        }

        // Version of LogMessage accepting 2 arguments
        private void LogMessage(string baseMsg, string arg1, string arg2)
        {
            // As in the one-argument overload, a format failure logs an empty line.
            string printMsg = "";
            try
            {
                printMsg = String.Format(baseMsg, arg1, arg2);
            }
            catch (Exception) { }
            LogMessage(printMsg);
        }

        private void LogMessage(string msg)
        {
            // BeginInvoke makes this callable from any thread without waiting. Each message gets a
            // CRLF, so tbInfo.Text holds one line per message, and that text is what
            // CreateErrorLog saves.
            tbInfo.Dispatcher.BeginInvoke((Action)(() =>
            {
                tbInfo.Text += (msg + "\r\n");
            }));
            // Scrolling is queued after the append so the view ends on the new line.
            svInfo.Dispatcher.BeginInvoke((Action)(() =>
            {
                svInfo.ScrollToBottom();
            }));
        }

        // Leave the Success pop-up but also create a log we can retrieve from the device's file system
        // This is useful for the batch file package and for general customer & Service trouble-shooting
        private void CreateErrorLog()
        {
            // The name gets "_" plus the serial number when it can be read, then ".txt". The
            // leading backslash matters for the second write below, which joins the name directly
            // onto a folder path with no separator.
            string path = "\\MS3_Patch_log";

            // sizeOut passes the 32-character buffer size to GetSerialNumber by ref, and the
            // serial is added to the name only when that call returns true.
            uint sizeOut = 32;
            StringBuilder serialNumber = new StringBuilder((int)sizeOut);
            if (File.Exists(@"c:\Windows\System32\M3DllInfo.dll"))
            {
                // If the DLL exists, the Serial Number is probably there too
                if (NativeMethods.GetSerialNumber(serialNumber, ref sizeOut) == true)
                {
                    path = path + "_" + serialNumber;
                }
            }
            path = path + ".txt";
            
            string data = "";
            // The log text is read through Invoke because tbInfo belongs to the UI thread.
            tbInfo.Dispatcher.Invoke(() => {
                data = tbInfo.Text;
            });
            // AppendAllText creates the file if needed and otherwise adds to it, so repeated runs
            // keep growing the same log; exceptions from either write are not caught in this
            // method.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), path), data);

            // In addition, there is no current user in the updater context (run as a service), so log to the executable path
            File.AppendAllText(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + path, data);
        }

        // Cell diagnostics
        private class LteModem : IEnumerator, IEnumerable
        {
            /// <summary>
            /// The band list is chosen once from the model string; an unrecognized model gets an
            /// empty array, so enumeration yields nothing.
            /// </summary>
            LteBand[] bandList;
            /// <summary>
            /// Enumeration cursor; -1 means before the first band.
            /// </summary>
            int position = -1;
            /// <summary>
            /// Only two exact, case-sensitive model strings get band lists.
            /// </summary>
            public LteModem(string model)
            {
                if (model == "EM7455")
                {
                    bandList = new LteBand[] { new LteBand(1), new LteBand(2), new LteBand(3), new LteBand(4), new LteBand(5),
                        new LteBand(7), new LteBand(8), new LteBand(12), new LteBand(13), new LteBand(14), new LteBand(25),
                        new LteBand(26), new LteBand(30), new LteBand(41) };
                }
                else if (model == "EM7430")
                {
                    bandList = new LteBand[] { new LteBand(1), new LteBand(3), new LteBand(5), new LteBand(7), new LteBand(8),
                        new LteBand(18), new LteBand(19), new LteBand(21), new LteBand(28), new LteBand(38), new LteBand(39),
                        new LteBand(40), new LteBand(41) };
                }
                else
                {
                    // No bands for unknown modules
                    bandList = new LteBand[0];
                }
            }
            /// <summary>
            /// Returns the object itself rather than a fresh enumerator, so every foreach shares
            /// one cursor. After a full pass, later loops see no bands until Reset is called, and
            /// nested loops over one instance advance the same position.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return this;
            }
            /// <summary>
            /// Increments first and then checks bounds, so the first call moves from -1 to 0; past
            /// the last band it returns false and keeps incrementing on further calls.
            /// </summary>
            public bool MoveNext()
            {
                position++;
                return position < bandList.Length;
            }
            public void Reset()
            {
                position = -1;
            }
            public object Current
            {
                get
                {
                    // Valid only after MoveNext has returned true; before that, or past the end,
                    // the index is out of range and throws.
                    return bandList[position];
                }
            }
        }
        /// <summary>
        /// Holds an LTE band number together with the dasBand and dasChan pair that the
        /// constructor's table assigns to it.
        /// </summary>
        private class LteBand
        {
            private readonly int band;
            private readonly int dasBand;
            private readonly int dasChan;
            public LteBand(int newBand)
            {
                band = newBand;
                // Each listed band gets its own fixed pair; for example, band 4 gives dasBand 42
                // and dasChan 20175. Any number without a case falls to default and all three
                // fields become 0, so getBand() returning 0 marks a band the table does not know.
                switch (band)
                {
                    case 1:
                        dasBand = 34;
                        dasChan = 18300;
                        break;
                    case 2:
                        dasBand = 43;
                        dasChan = 18900;
                        break;
                    case 3:
                        dasBand = 44;
                        dasChan = 19575;
                        break;
                    case 4:
                        dasBand = 42;
                        dasChan = 20175;
                        break;
                    case 5:
                        dasBand = 45;
                        dasChan = 20525;
                        break;
                    case 7:
                        dasBand = 35;
                        dasChan = 21100;
                        break;
                    case 8:
                        dasBand = 47;
                        dasChan = 21625;
                        break;
                    case 12:
                        dasBand = 50;
                        dasChan = 23095;
                        break;
                    case 13:
                        dasBand = 36;
                        dasChan = 23230;
                        break;
                    case 18:
                        dasBand = 54;
                        dasChan = 23925;
                        break;
                    case 19:
                        dasBand = 55;
                        dasChan = 24075;
                        break;
                    case 20:
                        dasBand = 56;
                        dasChan = 24300;
                        break;
                    case 21:
                        dasBand = 57;
                        dasChan = 24525;
                        break;
                    case 25:
                        dasBand = 61;
                        dasChan = 26365;
                        break;
                    case 26:
                        dasBand = 62;
                        dasChan = 26865;
                        break;
                    case 28:
                        dasBand = 64;
                        dasChan = 27435;
                        break;
                    case 30:
                        dasBand = 66;
                        dasChan = 27710;
                        break;
                    case 38:
                        dasBand = 38;
                        dasChan = 38000;
                        break;
                    case 39:
                        dasBand = 74;
                        dasChan = 38450;
                        break;
                    case 40:
                        dasBand = 39;
                        dasChan = 39150;
                        break;
                    case 41:
                        dasBand = 76;
                        dasChan = 40620;
                        break;
                    default:
                        band = 0;
                        dasBand = 0;
                        dasChan = 0;
                        break;
                }
            }
            public int getBand()
            {
                return band;
            }
            public int getDasBand()
            {
                return dasBand;
            }
            public int getDasChan()
            {
                return dasChan;
            }
        }

        // Antenna quality
        private class AntennaStatus
        {
            /// <summary>
            /// Recomputed from both port readings whenever either one is set; setting only one
            /// leaves the other at its default 0, which ranks INCONCLUSIVE until both are set.
            /// </summary>
            private AntennaRank rank;
            private double rssi0; // RSSI Port 0 (left connector, as viewed from the back)
            private double rssi1; // RSSI Port 1 (right connector, as viewed from the back)
            
            public AntennaRank GetRank()
            {
                return rank;
            }
            public void SetRank(AntennaRank newRank)
            {
                rank = newRank;
            }

            public double GetRssi0()
            {
                return rssi0;
            }
            public string GetRssi0String()
            {
                // "#.0" gives one decimal and no leading zero, so -72.34 shows as "-72.3" and -0.5
                // as "-.5".
                return rssi0.ToString("#.0");
            }
            public void SetRssi0(double rssi)
            {
                rssi0 = rssi;
                // Each RSSI setter recomputes the rank, so a value given to SetRank is replaced by
                // the next reading.
                DetermineRank();
            }

            public double GetRssi1()
            {
                return rssi1;
            }
            public string GetRssi1String()
            {
                return rssi1.ToString("#.0");
            }
            public void SetRssi1(double rssi)
            {
                rssi1 = rssi;
                DetermineRank();
            }

            /// <summary>
            /// Works out the rank from port 0's level and the absolute gap between the two ports,
            /// testing the branches in order so the first match wins.
            /// </summary>
            private void DetermineRank()
            {
                // Any reading at 0 or above, including an unset port, gives INCONCLUSIVE before
                // any threshold is applied.
                if (rssi0 >= 0 || rssi1 >= 0)
                {
                    rank = AntennaRank.INCONCLUSIVE;
                }
                else if (rssi0 > -87 && Math.Abs(rssi1 - rssi0) <= 10)
                {
                    // Only port 0 sets the grade here; port 1 just has to be within 10 of it. For
                    // example, -70 and -72 give GOOD, and -60 and -68 give EXCELLENT.
                    if (rssi0 > -65)
                    {
                        rank = AntennaRank.EXCELLENT;
                    }
                    else if (rssi0 > -75)
                    {
                        rank = AntennaRank.GOOD;
                    }
                    else
                    {
                        rank = AntennaRank.FAIR;
                    }
                }
                else if (rssi0 <= -87 && Math.Abs(rssi1 - rssi0) >= 10)
                {
                    // A weak port 0 counts as BAD only when the ports also differ by 10 or more,
                    // as with -90 and -78, a gap of 12.
                    rank = AntennaRank.BAD;
                }
                else
                {
                    // Catches a weak port 0 with close ports, such as -90 and -92, and a usable
                    // port 0 with a gap over 10, such as -80 and -95.
                    rank = AntennaRank.INCONCLUSIVE;
                }
            }

            public override string ToString()
            {
                string retVal;
                // Any rank outside the four named cases, INCONCLUSIVE included, prints as
                // "INCONCLUSIVE".
                switch (rank)
                {
                    case AntennaRank.BAD:
                        retVal = "BAD";
                        break;
                    case AntennaRank.FAIR:
                        retVal = "FAIR";
                        break;
                    case AntennaRank.GOOD:
                        retVal = "GOOD";
                        break;
                    case AntennaRank.EXCELLENT:
                        retVal = "EXCELLENT";
                        break;
                    default:
                        retVal = "INCONCLUSIVE";
                        break;
                }
                return retVal;
            }

            /// <summary>
            /// All six operators and Equals compare only the rank, so statuses with different
            /// readings but the same rank are equal, and ordering follows AntennaRank's underlying
            /// values. Both operands are dereferenced, so neither may be null.
            /// </summary>
            public static bool operator ==(AntennaStatus a, AntennaStatus b)
            {
                return a.rank == b.rank;
            }
            public static bool operator !=(AntennaStatus a, AntennaStatus b)
            {
                return a.rank != b.rank;
            }
            public static bool operator >(AntennaStatus a, AntennaStatus b)
            {
                return a.rank > b.rank;
            }
            public static bool operator <(AntennaStatus a, AntennaStatus b)
            {
                return a.rank < b.rank;
            }
            public static bool operator >=(AntennaStatus a, AntennaStatus b)
            {
                return a.rank >= b.rank;
            }
            public static bool operator <=(AntennaStatus a, AntennaStatus b)
            {
                return a.rank <= b.rank;
            }
            public override bool Equals(object obj)
            {
                // Casts obj directly, so the argument must be an AntennaStatus.
                return rank == ((AntennaStatus)obj).GetRank();
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
    }
}
