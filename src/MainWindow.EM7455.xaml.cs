/*
 * Brings the cell modem's stored carrier images and its driver package into line with the modem's
 * PRI version. ChangeEM7455Fw reads the PRI and the modem's carrier list, deletes each carrier
 * entry outside a fixed set of three for that PRI, and if any of the three is absent, unpacks a
 * flashing tool and image files from embedded resources into a temporary folder and runs the tool.
 * It stores the PRI in cellPri, which ChangeEM7455Package reads later, so ChangeEM7455Fw has to
 * run first. ChangeEM7455Package then either removes the installed package and installs the one
 * matched to that PRI, installs a package when the PRI is empty, or leaves things alone. Both
 * methods block the calling thread while their child processes run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;


namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when it deleted an entry or started a flash, and also when GetPriPieces or
        /// GetCarriers failed, because retOk starts true and the failure branch only logs. Returns
        /// false for an unrecognised PRI, or when the list held only the three sought strings.
        /// Example: PRI "001.003" with a carrier list of exactly soughtAtt, soughtVerizon and
        /// soughtGeneric deletes nothing, clears every missing flag and returns false.
        /// </summary>
        bool ChangeEM7455Fw()
        {
            // These stay empty for an unrecognised PRI; together with retOk being false, that
            // keeps the carrier scan from running.
            string soughtAtt = "";
            string soughtVerizon = "";
            string soughtGeneric = "";

            bool retOk = true; // true only if it looks like a cell driver might be installed this opportunity

            // Filled by GetPriPieces. primaryfw selects the image set, and carrierIdCString
            // selects the single image passed after -impref.
            string primaryfw;
            List<string> curFw;
            string carrierIdCString;
            // The && short-circuits, so GetCarriers is not called when GetPriPieces fails, and
            // neither cellPri nor the modem is touched in that case.
            if ((true == GetPriPieces(out primaryfw, out carrierIdCString)) && (true == GetCarriers(out curFw)))
            {
                // Stored before the PRI is checked, so an unrecognised PRI is recorded too. This
                // update happens only when both reads succeeded; otherwise cellPri keeps whatever
                // value it had before.
                cellPri = primaryfw;

                // Each known PRI maps to three exact strings that are compared with entries of
                // curFw using an ordinal, case-sensitive Equals, so they must match what
                // GetCarriers returns character for character.
                if (primaryfw.Equals("001.003"))
                {
                    soughtAtt = "002.049_005 02.30.01.01_ATT";
                    soughtVerizon = "002.052_004 02.30.01.01_VERIZON";
                    soughtGeneric = "002.045_002 02.30.01.01_GENERIC";
                }
                else if (primaryfw.Equals("001.002"))
                {
                    // These numbers match the .nvu files written by the "001.002" branch below and
                    // carried by the _5048 driver package.
                    soughtAtt = "002.049_004 02.30.01.01_ATT";
                    soughtVerizon = "002.052_002 02.30.01.01_VERIZON";
                    soughtGeneric = "002.045_001 02.30.01.01_GENERIC";
                }
                else
                {
                    // Any other PRI, including an empty string, leaves every stored entry
                    // untouched and makes the method return false.
                    retOk = false;
                }

                if ((true == retOk) && (0 < soughtAtt.Length) && (0 < soughtVerizon.Length) && (0 < soughtGeneric.Length))
                {
                    // Each flag is cleared when its sought string appears in curFw; any flag still
                    // set after the loop forces a flash.
                    bool missingAtt = true;
                    bool missingVerizon = true;
                    bool missingGeneric = true;

                    // Reset here so the result reports only whether this pass deletes or flashes
                    // something.
                    retOk = false;

                    // If a sought string appears twice in curFw, both entries are kept, since
                    // neither counts as unknown. Every unknown entry is deleted one by one.
                    for (int i=0; i < curFw.Count; ++i)
                    {
                        if ((!curFw[i].Equals(soughtAtt)) && (!curFw[i].Equals(soughtVerizon)) && (!curFw[i].Equals(soughtGeneric)))
                        {
                            // Deletion happens during the scan, before the missing flags are
                            // known, so an extra entry is removed even when no flash follows.
                            DeleteCarrierFw(curFw[i]);
                            retOk = true; // change anything and it means a cell driver might be installed this opportunity
                        }
                        else if (curFw[i].Equals(soughtAtt))
                        {
                            // The sought strings differ from one another, so these branches are
                            // exclusive, and each only clears its own flag.
                            missingAtt = false;
                        }
                        else if (curFw[i].Equals(soughtVerizon))
                        {
                            missingVerizon = false;
                        }
                        else if (curFw[i].Equals(soughtGeneric))
                        {
                            missingGeneric = false;
                        }
                    }

                    // One missing image is enough to flash; the command built below always lists
                    // the .cwe and all three .nvu files, not just the missing one.
                    if (missingAtt || missingVerizon || missingGeneric)
                    {
                        // Set before any file work, so the method reports true even if extraction
                        // or the tool fails.
                        retOk = true;

                        // A fixed subfolder of the temp path; finally removes it with its contents
                        // after success or an exception.
                        string tmpFolderPath = Path.Combine(Path.GetTempPath(), "FDT");
                        try
                        {
                            // CreateDirectory does nothing if the folder exists, and WriteAllBytes
                            // overwrites files left from an earlier run.
                            Directory.CreateDirectory(tmpFolderPath);
                            // fdt2.exe and GobiApi.dll are written for either PRI; only the images
                            // that follow differ.
                            File.WriteAllBytes(Path.Combine(tmpFolderPath, "GobiApi.dll"), Properties.Resources.cFdt_GobiApi);
                            File.WriteAllBytes(Path.Combine(tmpFolderPath, "fdt2.exe"), Properties.Resources.cFdt_fdt2);

                            // Only "001.002" and "001.003" reach this point, so the else branch
                            // means "001.003". The c7455_5048 resources go with "001.002" and the
                            // c7455_5223 ones with "001.003".
                            if (primaryfw.Equals("001.002"))
                            {
                                // The .cwe gets the same file name for both PRIs, so the -f and
                                // -impref arguments built below name it the same way in either
                                // branch.
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01.cwe"), Properties.Resources.c7455_5048_SWI9X30C_02Cwe);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_ATT_002.049_004.nvu"), Properties.Resources.c7455_5048_SWI9X30C_02_ATT_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_VERIZON_002.052_002.nvu"), Properties.Resources.c7455_5048_SWI9X30C_02_Verizon_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_GENERIC_002.045_001.nvu"), Properties.Resources.c7455_5048_SWI9X30C_02_Generic_Nvu);
                            }
                            else
                            {
                                // The numbers in these file names match the "001.003" sought
                                // strings, so a later scan of a successfully flashed modem finds
                                // nothing missing.
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01.cwe"), Properties.Resources.c7455_5223_SWI9X30C_02Cwe);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_ATT_002.049_005.nvu"), Properties.Resources.c7455_5223_SWI9X30C_02_ATT_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_VERIZON_002.052_004.nvu"), Properties.Resources.c7455_5223_SWI9X30C_02_VERIZON_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_GENERIC_002.045_002.nvu"), Properties.Resources.c7455_5223_SWI9X30C_02_GENERIC_Nvu);
                            }

                            // The folder path is quoted because the temp path may contain spaces.
                            // Every appended piece ends in a space so the pieces stay separate
                            // arguments.
                            string cmdLnArgs = "-d g5k -fd \"" + tmpFolderPath + "\" -a -mi -f SWI9X30C_02.30.01.01.cwe ";
                            if (primaryfw.Equals("001.002"))
                            {
                                // After the .cwe, the three .nvu files are listed in the order
                                // GENERIC, VERIZON, ATT. Then -impref repeats the .cwe followed by
                                // one .nvu chosen from the carrier id.
                                cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC_002.045_001.nvu ";
                                cmdLnArgs += "SWI9X30C_02.30.01.01_VERIZON_002.052_002.nvu ";
                                cmdLnArgs += "SWI9X30C_02.30.01.01_ATT_002.049_004.nvu ";
                                cmdLnArgs += "-impref SWI9X30C_02.30.01.01.cwe ";
                                if (carrierIdCString.Contains("ATT"))
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_ATT_002.049_004.nvu ";
                                }
                                else if (carrierIdCString.Contains("VERIZON"))
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_VERIZON_002.052_002.nvu ";
                                }
                                else
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC_002.045_001.nvu ";
                                }
                                // -force closes the argument string and carries no trailing space.
                                cmdLnArgs += "-force";
                            }
                            else
                            {
                                // Same layout as the "001.002" branch, using the file names
                                // written for "001.003".
                                cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC_002.045_002.nvu ";
                                cmdLnArgs += "SWI9X30C_02.30.01.01_VERIZON_002.052_004.nvu ";
                                cmdLnArgs += "SWI9X30C_02.30.01.01_ATT_002.049_005.nvu ";
                                cmdLnArgs += "-impref SWI9X30C_02.30.01.01.cwe ";
                                // Same carrier selection as above: ATT first, then VERIZON, else
                                // GENERIC.
                                if (carrierIdCString.Contains("ATT"))
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_ATT_002.049_005.nvu ";
                                }
                                else if (carrierIdCString.Contains("VERIZON"))
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_VERIZON_002.052_004.nvu ";
                                }
                                else
                                {
                                    cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC_002.045_002.nvu ";
                                }
                                cmdLnArgs += "-force";
                            }

                            LogMessage("Updating cell modem carrier FW");
                            // Redirection needs UseShellExecute false. Both output streams are
                            // redirected and read asynchronously after Start.
                            Process applyFw = new Process
                            {
                                StartInfo =
                                {
                                    FileName = Path.Combine(tmpFolderPath, "fdt2.exe"),
                                    Arguments = cmdLnArgs,
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                    WindowStyle = ProcessWindowStyle.Hidden
                                }
                            };
                            // If Start throws, the catch logs the error and finally still removes
                            // the extracted files.
                            applyFw.Start();
                            // fdt2's output is drained as it comes, so a full pipe can't stall it.
                            applyFw.BeginOutputReadLine();
                            applyFw.BeginErrorReadLine();
                            // 180 * 1000 ms is three minutes. The result of the wait is not used,
                            // so a timeout is handled the same as a completed run.
                            applyFw.WaitForExit(180 * 1000);
                            // Dispose releases this Process object; it does not end fdt2.
                            applyFw.Dispose();
                        }
                        catch (Exception pe)
                        {
                            // Covers failures in writing the files, starting the tool and waiting
                            // on it. retOk stays true in all these cases.
                            LogMessage("Exception updating carrier FW: " + pe.Message);
                        }
                        finally
                        {
                            // Runs whether or not the flash succeeded, so the unpacked tool and
                            // images are not left in the temp folder.
                            if (Directory.Exists(tmpFolderPath))
                            {
                                try
                                {
                                    // Recursive delete. An exception here, such as a file still
                                    // held open by a running fdt2, is swallowed, and the next
                                    // run's CreateDirectory and overwrites reuse the folder.
                                    Directory.Delete(tmpFolderPath, true);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // retOk is still true on this path, so a failed read reports that a driver might
                // be installed.
                LogMessage("Failed to retrieve PRI or carrier list");
            }

            return retOk;
        }

        /// <summary>
        /// Decides from cellPri, set earlier by ChangeEM7455Fw, and cellPackage, the package
        /// currently installed. Returns true when it goes on to install a package: PRI "001.002"
        /// with anything other than _5048 installed, or an empty PRI. Returns false for "001.003",
        /// for an unrecognised PRI, and for "001.002" when _5048 is already there. A false result
        /// from UpdateDriver does not change the value returned.
        /// </summary>
        bool ChangeEM7455Package()
        {
            // Left false for "001.002" with _5048 already installed, since that branch never sets
            // it.
            bool retOk = false;

            // Equals is called on cellPri, so it must be non-null on entry.
            if (cellPri.Equals("001.002"))
            {
                // PRI "001.002" pairs with the _5048 package. Any other package is uninstalled
                // first where its type is known, and then _5048 is installed.
                if (CellPackage._5048 != cellPackage)
                {
                    retOk = true;

                    // One Process object serves both uninstall branches; in the unknown-package
                    // branch it is created but never started.
                    Process process = new Process();
                    // _5223 and _5223wu are removed the same way.
                    if ((CellPackage._5223 == cellPackage) || (CellPackage._5223wu == cellPackage))
                    {
                        LogMessage("Uninstalling 5223 cell driver package");
                        // Runs rundll32 on the LaunchDriverInst entry of the DriverInst.dll
                        // installed under the Windows folder, so this step depends on that
                        // installed file being present.
                        process.StartInfo.FileName = @"C:\Windows\System32\rundll32.exe";
                        process.StartInfo.Arguments = @"""C:\Windows\Sierra Wireless Inc\bin\DriverInst.dll"", LaunchDriverInst -rs -ied -wf=""C:\Windows\Sierra Wireless Inc\bin""";
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        try
                        {
                            process.Start();
                            // Waits at most 60000 ms, one minute. The result is not checked, so
                            // the install goes ahead after a timeout as well.
                            process.WaitForExit(60000);
                            process.Dispose();
                        }
                        catch (Exception e1)
                        {
                            // A failed uninstall is only logged, and the _5048 install still
                            // follows.
                            LogMessage("Exception starting cell driver package uninstall process: " + e1.Message);
                        }
                    }
                    else if (CellPackage._5002 == cellPackage)
                    {
                        LogMessage("Uninstalling 5002 cell driver package");
                        // MessageBox.Show blocks until the user dismisses it, so the uninstaller
                        // starts only after that.
                        MessageBox.Show(Translate(uninstall_cell_drivers));
                        // Only FileName and Arguments are set here; the other StartInfo settings
                        // keep their defaults, unlike in the _5223 branch.
                        process.StartInfo.FileName = @"C:\Program Files (x86)\Sierra Wireless Inc\Driver Package\unSWIDriverSetup.exe";
                        process.StartInfo.Arguments = @"-s -l  -noloc -phww -rs";
                        try
                        {
                            // The process is started and disposed without waiting; its progress is
                            // followed below through the process named "Au_".
                            process.Start();
                            process.Dispose();
                        }
                        catch (Exception e2)
                        {
                            LogMessage("Exception starting cell driver package uninstall process: " + e2.Message);
                        }

                        // Three seconds (3 * 1000 ms) pass before the process list is searched by
                        // name.
                        Thread.Sleep(3 * 1000);

                        try
                        {
                            // GetProcessesByName matches the name without the .exe extension and
                            // can return zero, one or several processes.
                            Process[] executingUi = Process.GetProcessesByName("Au_");
                            // With exactly one match, the code waits with no timeout until it
                            // exits. With zero or several matches, it shows a dialog that blocks
                            // until the user presses OK.
                            if (1 == executingUi.Length)
                            {
                                executingUi[0].WaitForExit();
                            }
                            else
                            {
                                MessageBox.Show(Translate(press_ok_cell));
                            }
                        }
                        catch(Exception e3)
                        {
                            // Logged only; the install still goes ahead.
                            LogMessage("Exception waiting for cell driver package uninstall process: " + e3.Message);
                        }
                    }
                    else
                    {
                        // Nothing is uninstalled, yet the _5048 package is still installed below.
                        LogMessage("Do not uninstall unknown cell driver package");
                    }

                    // This pause follows every uninstall branch, including the unknown-package
                    // one, before the new package files are written.
                    Thread.Sleep(3 * 1000);

                    // The two arrays are paired by index: each resource is written to the path at
                    // the same position, so both must keep the same length and order. The carrier
                    // images in this 5048 set (ATT 002.049_004, VERIZON 002.052_002, GENERIC
                    // 002.045_001) are the ones ChangeEM7455Fw keeps for PRI 001.002.
                    if (true == UpdateDriver(
                            "7455 Cell Driver",
                            new string[]
                            {
                                "Package\\swsd007455iJuniper.inf",
                                "DPInst.xml",
                                "Package\\swsd007455ijuniper.cat",
                                "Package\\bin\\utils.cab",
                                "Package\\bin\\utilsx64.cab",
                                "Package\\bin\\Languages\\ar\\SwiFwupdateUI_ar.resources.dll",
                                "Package\\bin\\Languages\\cs\\SwiFwupdateUI_cs.resources.dll",
                                "Package\\bin\\Languages\\da\\SwiFwupdateUI_da.resources.dll",
                                "Package\\bin\\Languages\\de\\SwiFwupdateUI_de.resources.dll",
                                "Package\\bin\\Languages\\el\\SwiFwupdateUI_el.resources.dll",
                                "Package\\bin\\Languages\\es\\SwiFwupdateUI_es.resources.dll",
                                "Package\\bin\\Languages\\fi\\SwiFwupdateUI_fi.resources.dll",
                                "Package\\bin\\Languages\\fr\\SwiFwupdateUI_fr.resources.dll",
                                "Package\\bin\\Languages\\he\\SwiFwupdateUI_he.resources.dll",
                                "Package\\bin\\Languages\\hu\\SwiFwupdateUI_hu.resources.dll",
                                "Package\\bin\\Languages\\it\\SwiFwupdateUI_it.resources.dll",
                                "Package\\bin\\Languages\\ja\\SwiFwupdateUI_ja.resources.dll",
                                "Package\\bin\\Languages\\ko\\SwiFwupdateUI_ko.resources.dll",
                                "Package\\bin\\Languages\\nb\\SwiFwupdateUI_nb.resources.dll",
                                "Package\\bin\\Languages\\nl\\SwiFwupdateUI_nl.resources.dll",
                                "Package\\bin\\Languages\\pl\\SwiFwupdateUI_pl.resources.dll",
                                "Package\\bin\\Languages\\pt\\SwiFwupdateUI_pt.resources.dll",
                                "Package\\bin\\Languages\\pt-br\\SwiFwupdateUI_pt_br.resources.dll",
                                "Package\\bin\\Languages\\ru\\SwiFwupdateUI_ru.resources.dll",
                                "Package\\bin\\Languages\\sk\\SwiFwupdateUI_sk.resources.dll",
                                "Package\\bin\\Languages\\sv\\SwiFwupdateUI_sv.resources.dll",
                                "Package\\bin\\Languages\\tr\\SwiFwupdateUI_tr.resources.dll",
                                "Package\\bin\\Languages\\zh\\SwiFwupdateUI_zh.resources.dll",
                                "Package\\bin\\Languages\\zh-tw\\SwiFwupdateUI_zh_tw.resources.dll",
                                "Package\\drivers\\DriverInst.dll",
                                "Package\\drivers\\DriverInst64.dll",
                                "Package\\drivers\\installer_parameters.xml",
                                "Package\\drivers\\ReadMe.txt",
                                "Package\\drivers\\Serial.xml",
                                "Package\\drivers\\Win10essential.xml",
                                "Package\\drivers\\Drivers\\infcatfiles.cab",
                                "Package\\drivers\\Drivers\\sys\\amd64\\SWLOCRM.dll",
                                "Package\\drivers\\Drivers\\sys\\amd64\\swmbbser00.sys",
                                "Package\\drivers\\Drivers\\sys\\x86\\SWLOCRM.dll",
                                "Package\\drivers\\Drivers\\sys\\x86\\swmbbser00.sys",
                                "Package\\images\\ImageInfo.xml",
                                "Package\\images\\ProviderList.xml",
                                "Package\\images\\SWI9X30C_02.30.01.01.cwe",
                                "Package\\images\\SWI9X30C_02.30.01.01_ATT_002.049_004.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_GENERIC_002.045_001.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_SIERRA_001.003_000.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_SPRINT_002.045_000.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_VERIZON_002.052_002.nvu",
                                "Package\\sys\\amd64\\swmbbnode00.dll",
                                "Package\\sys\\x86\\swmbbnode00.dll"
                            },
                            new byte[][]
                            {
                                Properties.Resources.c7455_5048_swsd007455iJuniperInf,
                                Properties.Resources.c7455_5048_DPInstxml,
                                Properties.Resources.c7455_5048_swsd007455ijuniperCat,
                                Properties.Resources.c7455_5048_utilsCab,
                                Properties.Resources.c7455_5048_utilsx64Cab,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_arResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_csResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_daResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_deResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_elResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_esResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_fiResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_frResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_heResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_huResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_itResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_jaResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_koResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_nbResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_nlResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_plResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_ptResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_pt_brResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_ruResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_skResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_svResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_trResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_zhResDll,
                                Properties.Resources.c7455_5048_SwiFwupdateUI_zh_twResDll,
                                Properties.Resources.c7455_5048_DriverInstDll,
                                Properties.Resources.c7455_5048_DriverInst64Dll,
                                Properties.Resources.c7455_5048_installer_parametersXml,
                                Properties.Resources.c7455_5048_ReadMeTxt,
                                Properties.Resources.c7455_5048_SerialXml,
                                Properties.Resources.c7455_5048_Win10essentialXml,
                                Properties.Resources.c7455_5048_infcatfilesCab,
                                Properties.Resources.c7455_5048_SWLOCRMDll_amd64,
                                Properties.Resources.c7455_5048_swmbbser00Sys_amd64,
                                Properties.Resources.c7455_5048_SWLOCRMDll_x86,
                                Properties.Resources.c7455_5048_swmbbser00Sys_x86,
                                Properties.Resources.c7455_5048_ImageInfoXml,
                                Properties.Resources.c7455_5048_ProviderListXml,
                                Properties.Resources.c7455_5048_SWI9X30C_02Cwe,
                                Properties.Resources.c7455_5048_SWI9X30C_02_ATT_Nvu,
                                Properties.Resources.c7455_5048_SWI9X30C_02_Generic_Nvu,
                                Properties.Resources.c7455_5048_SWI9X30C_02_Sierra_Nvu,
                                Properties.Resources.c7455_5048_SWI9X30C_02_Sprint_Nvu,
                                Properties.Resources.c7455_5048_SWI9X30C_02_Verizon_Nvu,
                                Properties.Resources.c7455_5048_swmbbnode00Dll_amd64,
                                Properties.Resources.c7455_5048_swmbbnode00Dll_x86
                            },
                            out _,
                            true))
                    {
                        // Called only when UpdateDriver returns true, and given the package just
                        // installed. A false result is not logged here.
                        WaitForPackageRegistryUpdate(CellPackage._5048);
                    }
                }
            }
            else if (cellPri.Equals("001.003"))
            {
                // No package change is made for this PRI, and the method returns false.
                LogMessage("Cell driver is up to date");
                retOk = false;
            }
            else if (cellPri.Equals(""))
            {
                // With an empty PRI, the _5223 set is installed directly, without any uninstall
                // step and whatever cellPackage holds.
                LogMessage("Cell driver is completely missing, installing 5223 cell driver package");
                retOk = true;

                if (true == UpdateDriver(
                        "7455 Cell Driver",
                        new string[]
                        {
                            "Package\\swsd007455iJuniper.inf",
                            "Package\\swsd007455ijuniper.cat",
                            "Package\\bin\\utils.cab",
                            "Package\\bin\\utilsx64.cab",
                            "Package\\bin\\Languages\\ar\\SwiFwupdateUI_ar.resources.dll",
                            "Package\\bin\\Languages\\cs\\SwiFwupdateUI_cs.resources.dll",
                            "Package\\bin\\Languages\\da\\SwiFwupdateUI_da.resources.dll",
                            "Package\\bin\\Languages\\de\\SwiFwupdateUI_de.resources.dll",
                            "Package\\bin\\Languages\\el\\SwiFwupdateUI_el.resources.dll",
                            "Package\\bin\\Languages\\es\\SwiFwupdateUI_es.resources.dll",
                            "Package\\bin\\Languages\\fi\\SwiFwupdateUI_fi.resources.dll",
                            "Package\\bin\\Languages\\fr\\SwiFwupdateUI_fr.resources.dll",
                            "Package\\bin\\Languages\\he\\SwiFwupdateUI_he.resources.dll",
                            "Package\\bin\\Languages\\hu\\SwiFwupdateUI_hu.resources.dll",
                            "Package\\bin\\Languages\\it\\SwiFwupdateUI_it.resources.dll",
                            "Package\\bin\\Languages\\ja\\SwiFwupdateUI_ja.resources.dll",
                            "Package\\bin\\Languages\\ko\\SwiFwupdateUI_ko.resources.dll",
                            "Package\\bin\\Languages\\nb\\SwiFwupdateUI_nb.resources.dll",
                            "Package\\bin\\Languages\\nl\\SwiFwupdateUI_nl.resources.dll",
                            "Package\\bin\\Languages\\pl\\SwiFwupdateUI_pl.resources.dll",
                            "Package\\bin\\Languages\\pt\\SwiFwupdateUI_pt.resources.dll",
                            "Package\\bin\\Languages\\pt-br\\SwiFwupdateUI_pt_br.resources.dll",
                            "Package\\bin\\Languages\\ru\\SwiFwupdateUI_ru.resources.dll",
                            "Package\\bin\\Languages\\sk\\SwiFwupdateUI_sk.resources.dll",
                            "Package\\bin\\Languages\\sv\\SwiFwupdateUI_sv.resources.dll",
                            "Package\\bin\\Languages\\tr\\SwiFwupdateUI_tr.resources.dll",
                            "Package\\bin\\Languages\\zh\\SwiFwupdateUI_zh.resources.dll",
                            "Package\\bin\\Languages\\zh-tw\\SwiFwupdateUI_zh_tw.resources.dll",
                            "Package\\drivers\\DriverInst.dll",
                            "Package\\drivers\\DriverInst64.dll",
                            "Package\\drivers\\Drivers\\infcatfiles.cab",
                            "Package\\drivers\\Drivers\\sys\\amd64\\swmbbser00.sys",
                            "Package\\drivers\\Drivers\\sys\\x86\\swmbbser00.sys",
                            "Package\\drivers\\installer_parameters.xml",
                            "Package\\drivers\\ReadMe.txt",
                            "Package\\drivers\\Serial.xml",
                            "Package\\drivers\\Win10essential.xml",
                            "Package\\images\\ImageInfo.xml",
                            "Package\\images\\ProviderList.xml",
                            "Package\\images\\SWI9X30C_02.30.01.01_ATT_002.049_005.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_GENERIC_002.045_002.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_NM.cwe",
                            "Package\\images\\SWI9X30C_02.30.01.01_ROGERS_001.023_001.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_SIERRA_001.003_001.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_SPRINT_002.045_001.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_TELUS_001.023_001.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_USCellular_000.020_001.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_VERIZON_002.052_004.nvu",
                            "Package\\sys\\amd64\\swmbbnode00.dll",
                            "Package\\sys\\x86\\swmbbnode00.dll"
                        },
                        new byte[][]
                        {
                            Properties.Resources.c7455_5223_swsd007455iJuniperInf,
                            Properties.Resources.c7455_5223_swsd007455ijuniperCat,
                            Properties.Resources.c7455_5223_utilsCab,
                            Properties.Resources.c7455_5223_utilsx64Cab,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_arResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_csResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_daResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_deResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_elResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_esResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_fiResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_frResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_heResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_huResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_itResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_jaResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_koResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_nbResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_nlResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_plResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_ptResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_pt_brResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_ruResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_skResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_svResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_trResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_zhResDll,
                            Properties.Resources.c7455_5223_SwiFwupdateUI_zh_twResDll,
                            Properties.Resources.c7455_5223_DriverInstDll,
                            Properties.Resources.c7455_5223_DriverInst64Dll,
                            Properties.Resources.c7455_5223_infcatfilesCab,
                            Properties.Resources.c7455_5223_swmbbser00Sys_amd64,
                            Properties.Resources.c7455_5223_swmbbser00Sys_x86,
                            Properties.Resources.c7455_5223_installer_parametersXml,
                            Properties.Resources.c7455_5223_ReadMeTxt,
                            Properties.Resources.c7455_5223_SerialXml,
                            Properties.Resources.c7455_5223_Win10essentialXml,
                            Properties.Resources.c7455_5223_ImageInfoXml,
                            Properties.Resources.c7455_5223_ProviderListXml,
                            Properties.Resources.c7455_5223_SWI9X30C_02_ATT_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_GENERIC_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02Cwe,
                            Properties.Resources.c7455_5223_SWI9X30C_02_ROGERS_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_SIERRA_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_SPRINT_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_TELUS_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_USCellular_Nvu,
                            Properties.Resources.c7455_5223_SWI9X30C_02_VERIZON_Nvu,
                            Properties.Resources.c7455_5223_swmbbnode00Dll_amd64,
                            Properties.Resources.c7455_5223_swmbbnode00Dll_x86
                        },
                        out _,
                        true))
                {
                    // Reached only after a successful UpdateDriver, and passed the _5223 package
                    // just installed.
                    WaitForPackageRegistryUpdate(CellPackage._5223);
                }
            }
            else
            {
                // cellPri holds a PRI other than "001.002", "001.003" or empty, so no driver
                // change is made.
                LogMessage("Cell module type unknown, not making any changes");
                retOk = false;
            }

            return retOk;
        }
    }
}
