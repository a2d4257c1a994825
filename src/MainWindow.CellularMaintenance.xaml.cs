/*
 * Runs cellular modem maintenance and then checks the modem. A bounded loop gets the modem out of
 * Qdloader mode, installs the driver package and firmware that match its type, and enables the AT
 * and DM ports. The AT COM port is then opened to test the SIM, APN and antenna. Each OpenComPort
 * that succeeds is paired with CloseComPort before the next step. The cellType, cellPackage and
 * bUpdateCell fields are shared with other parts of MainWindow. HelpSwiUpdateFw and
 * DoNotCorruptCell either wait out a firmware update run by the SWI service or reboot the modem,
 * and GetProperty turns a value into a string.
 */
using Microsoft.Win32;
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Threading;

namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool CellularMaintenanceAlgorithm()
        {
            // The method returns functioning. upToDate gathers the results of every package and
            // firmware change. activityNeeded records that the modem needed work, so that
            // HelpSwiUpdateFw runs after the loop.
            bool functioning = false;
            bool upToDate = true;
            bool activityNeeded = false;

            // Remove any stray MS3 Modem Tool
            if (!RemoveSkylightApp())
            {
                LogMessage("Failed to remove Skylight app");
            }
            if (!RemoveMs3ModemApp())
            {
                LogMessage("Failed to remove deprecated MS3 Modem Tool");
            }

            // Loop here until cell is functioning
            //  or max iterations hit
            for (int i = 0; (i < 8) && (!functioning); i++)
            {
                // The loop runs at most 8 passes, and each pass advances the minor progress bar
                // once. A pass that reaches a continue retries from the top, so the modem state is
                // read again on every pass.
                ProgressMinorInc();

                if (IsQdloaderEnabled())
                {
                    // If the SWI service is already flashing the modem, the code only waits 30 s
                    // and leaves the modem alone.
                    if (IsModemFwUpdating())
                    {
                        //50% chance modem is still recovering, 50% chance SWI
                        // service has finished updating
                        Thread.Sleep(30000);
                    }
                    else
                    {
                        // Otherwise the Qdloader driver is disabled, left off for 15 s, enabled
                        // again, and given 60 s to settle before the next pass.
                        SetCellQdloaderDriver(false);
                        Thread.Sleep(15000);
                        SetCellQdloaderDriver(true);
                        Thread.Sleep(60000);
                    }
                    activityNeeded = true;
                    continue; // continue loop
                }

                // cellType is a field, so DoNotCorruptCell later reads the value stored here.
                cellType = GetCellType();
                // If the hardware has no cell modem, the method returns true at once, and none of
                // the tests after the loop run.
                if (cellType == (UInt16)(CellType.Unknown))
                {
                    LogMessage("This device does not have a cell modem");
                    // done if hardware does not have a cell modem
                    return true;
                }
                cellPackage = GetCellPackage();
                if (cellPackage == CellPackage.Unknown)
                {
                    // Ok to proceed if manual observation is AT & DM ports are present
                    //  i.e., functional cell driver
                    if (cellType == (UInt16)(CellType.TypeEM7455))
                    {
                        // The single & makes ChangeEM7455Package run even when upToDate is already
                        // false. A true result, meaning a change was made, clears upToDate.
                        upToDate = !ChangeEM7455Package() & upToDate;
                    }
                    else if (cellType == (UInt16)(CellType.TypeEM7430))
                    {
                        upToDate = !ChangeEM7430Package() & upToDate;
                    }
                    else
                    {
                        Thread.Sleep(10000);
                        // On an unknown modem type, the pass ends here after a 10 s wait.
                        LogMessage("Unkown cell modem, cannot install correct driver package");
                    }
                    continue; // continue loop
                }

                // stop SWI service controlling modem;
                // has to be done this way because SWI service
                // makes a modem FW update attempt every time
                // the modem is put in Qdloader mode
                if (!SetSwiService(false))
                {
                    // If the SWI service cannot be stopped, the code waits 10 s and retries on the
                    // next pass.
                    Thread.Sleep(10000);
                    continue;
                }
                if (!IsAtPortEnabled() || !IsDmPortEnabled())
                {
                    // After the ports are enabled, the next pass checks them again before any
                    // firmware work starts.
                    EnableAtDmPorts();
                    continue; // continue loop
                }

                if (cellType == (UInt16)(CellType.TypeEM7455))
                {
                    if ((cellPackage != CellPackage.Unknown) &&
                        IsAtPortEnabled() &&
                        OpenComPort(comPortNameAt))
                    {
                        // This assignment replaces upToDate with the firmware result alone. The
                        // package check on the next line is then ANDed into it.
                        upToDate = !ChangeEM7455Fw();
                        CloseComPort();
                        Thread.Sleep(5000);
                    }
                    // As on the firmware line, a true return means something changed, which keeps
                    // the loop going.
                    upToDate = !ChangeEM7455Package() & upToDate;

                    Thread.Sleep(5000);

                    if (upToDate)
                    {
                        // Setting functioning ends the loop after this pass. The NMEA check below
                        // still runs first.
                        functioning = true;
                        LogMessage("Cell driver package is up to date");
                    }
                    else
                    {
                        activityNeeded = true;
                        continue; // continue loop
                    }
                }
                else if (cellType == (UInt16)(CellType.TypeEM7430))
                {
                    if ((cellPackage != CellPackage.Unknown) &&
                        IsAtPortEnabled() &&
                        OpenComPort(comPortNameAt))
                    {
                        // This branch mirrors the EM7455 one, using the EM7430 firmware and
                        // package routines.
                        upToDate = !ChangeEM7430Fw();
                        CloseComPort();
                        Thread.Sleep(5000);
                    }

                    upToDate = !ChangeEM7430Package() & upToDate;

                    Thread.Sleep(5000);

                    if (upToDate)
                    {
                        functioning = true;
                        LogMessage("Cell driver package is up to date");
                    }
                    else
                    {
                        activityNeeded = true;
                        continue; // continue loop
                    }
                }
                else
                {
                    // An unknown modem type reaches this point without functioning being set, so
                    // the loop uses up its remaining passes.
                    Thread.Sleep(10000);
                    LogMessage("Unkown cell modem type, no changes to FW and driver package");
                    continue; // continue loop
                }
                
                // Open (i.e., connect to) port here for next set of activities
                if (IsNmeaPortEnabled() && OpenComPort(comPortNameAt))
                {
                    // If the NMEA port is enabled, it is disabled over the AT port and the modem
                    // is rebooted. The port is closed before WatchModemReboot tracks the reboot.
                    DisableNmeaPort();

                    Thread.Sleep(1000);

                    RebootModem();

                    CloseComPort();
                    WatchModemReboot();
                }
                else
                {
                    LogMessage("Configuration of cell ports is good");
                }
            } // for(int i = 0; (i < 8) && (!functioning); i++)
            ProgressMinorInc();

            // Start tests of AT port settings, antenna
            functioning = EnableSimFallback() && functioning;
            // EnableSimFallback is the left operand of &&, so it runs even when the loop failed.
            // The tests below run only if the modem is functioning and the AT port opens.
            if (functioning && IsAtPortEnabled() && OpenComPort(comPortNameAt))
            {
                if (CheckForSimCard())
                {
                    LogMessage("SIM card is functioning");
                    // The APN check runs only when a SIM card is found.
                    if (!CheckApnSettings())
                    {
                        NotifyCellularIssue(mismatch_apn, disconnect_info);
                    }
                }
                else
                {
                    LogMessage("SIM card not found");
                    NotifyCellularIssue(no_sim, no_sim_info);
                }
                // do not check antenna connections if modem is low power mode
                Boolean lowPowerMode = IsModemLowPowerMode();
                // The current low power state is saved and the modem is forced out of it, because
                // the antenna test needs full power. If the modem is still in low power mode
                // afterwards, the test is skipped.
                SetModemLowPowerMode(false);
                if (!IsModemLowPowerMode())
                {
                    switch (CheckForAntennaConnections(cellType))
                    {
                        case AntennaRank.EXCELLENT:
                            LogMessage("Cell antenna signal strength is excellent");
                            break;
                        case AntennaRank.GOOD:
                            LogMessage("Cell antenna signal strength is good");
                            break;
                        case AntennaRank.FAIR:
                            LogMessage("Cell antenna signal strength is fair");
                            break;
                        case AntennaRank.BAD:
                            LogMessage("Problem detected with cell antenna");
                            NotifyCellularIssue(bad_antenna, disconnect_info);
                            break;
                        // An inconclusive result and any value not listed are both reported as a
                        // weak signal.
                        case AntennaRank.INCONCLUSIVE: // fall through
                        default:
                            LogMessage("Cell antenna signal strength is weak");
                            NotifyCellularIssue(inconclusive_antenna, "");
                            break;
                    }
                }
                else
                {
                    LogMessage("Unable to test cell antenna because modem is in low power mode");
                }
                // The saved low power state is restored whatever the test found. A failed restore
                // clears functioning.
                functioning = SetModemLowPowerMode(lowPowerMode) && functioning;
                CloseComPort();
            }
            else
            {
                LogMessage("Failed to run cell tests");
                // A failure to open the port, or a failed loop, makes the method return false.
                functioning = false;
            }
            // The SWI service is turned back on whether or not the tests passed. If that fails,
            // bUpdateCell is set.
            if (!SetSwiService(true))
            {
                LogMessage("Failed to enable SWI service");
                bUpdateCell = true;
            }
            if (activityNeeded) // this means qdloader happened during cell maintenance process
            {
                // HelpSwiUpdateFw is called twice: the first call may start a firmware update or a
                // reboot, and the second catches whatever follows it.
                HelpSwiUpdateFw(); // if cell is functioning, the modem should reboot here
                HelpSwiUpdateFw(); // modem should be rebooted here either from successful FW
                                   // update, or manually rebooted if driver package up to date
            }
            // A modem still updating at this point is only logged, and functioning is not changed.
            if (IsModemFwUpdating())
            {
                LogMessage("Cell modem stuck in reflash loop");
            }
            return functioning;
        }
        private void HelpSwiUpdateFw()
        {
            // The 10 s wait gives the SWI service time to start an update before the check.
            LogMessage("Wait to see if Swi service begins a cell FW update");
            Thread.Sleep(10000);
            if (IsModemFwUpdating())
            {
                LogMessage("Cell FW is being updated by SWI service");
                // The loop polls every 5 s, once per 5 units of MAX_PROGRESS_MINOR_VALUE. A value
                // of 100 would allow 20 checks, about 100 s, before it gives up.
                for(int j = 0; j < MAX_PROGRESS_MINOR_VALUE; j += 5)
                {
                    if (!IsModemFwUpdating())
                    {
                        break;
                    }
                    Thread.Sleep(5000);
                }
                // An extra 5 s follows the end of the update, or the end of the polling.
                Thread.Sleep(5000);
            }
            else
            {
                // When no update starts, the modem is rebooted through the AT port. If the port is
                // disabled or cannot be opened, the code only logs a message.
                if (IsAtPortEnabled() &&
                OpenComPort(comPortNameAt))
                {
                    RebootModem();
                    CloseComPort();
                    WatchModemReboot();
                }
                else LogMessage("Unable to connect to cell modem");
            }
        }
        private void DoNotCorruptCell()
        {
            // Without a known cell modem there is nothing to wait for.
            if (cellType == (UInt16)CellType.Unknown) return;
            bool RedoNotificationNeeded = true;
            //wait ~120s for FW update to finish regardless of success/faiulre
            for (int j = 0; j < MAX_PROGRESS_MINOR_VALUE; j += 5)
            {
                if(IsModemFwUpdating())
                {
                    LogMessage("Cell FW is being updated by SWI service");
                    Thread.Sleep(5000);
                }
                else
                {
                    RedoNotificationNeeded = false;
                    break; // out of j for loop
                }
            }
            // recommend unplug before starting CAT tool
            if (RedoNotificationNeeded)
            {
                // The user is told to redo the firmware update when the wait ran out.
                NotifyCellularIssue(fw_update_redo, fw_update_redo_info);
            }
            // The image and text controls are changed through the Dispatcher because they belong
            // to the UI thread. Invoke blocks until the change is done.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                //// if receiver icon is rendered as warning, then the called subroutine
                ////   it here would have marked it as a problem
                if (Visibility.Collapsed == pngCellularTextWarning.Visibility)
                {
                    pngCellularTextOk.Visibility = Visibility.Visible;
                    tbCellularTextTitle.Text = Translate(cell_diagnostics);
                    tbCellularTextTitle.Visibility = Visibility.Visible;
                }
            }));
        }

        private string GetProperty(object o)
        {
            try
            {
                // Only an object whose runtime type is exactly String is returned. Null and any
                // other type give an empty string.
                if ((o != null) && o.GetType().Equals(typeof(String)))
                {
                    return (string)o;
                }
            }
            catch(Exception)
            { }
            // An exception caught in the try also ends here, giving an empty string.
            return "";
        }
    }
}
