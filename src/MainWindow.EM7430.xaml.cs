/*
 * Keeps the 7430 modem's carrier images and driver package in line with the patch. ChangeEM7430Fw
 * reads the primary PRI and the carrier list, stores the PRI in cellPri, and deletes unwanted
 * images. When a wanted image is missing, it unpacks the fdt2 tool and image files from resources
 * into a temp folder and runs the tool. ChangeEM7430Package then uses cellPri and the cellPackage
 * field to decide whether to remove an older package and install the 5048 or 5223 set through
 * UpdateDriver. After an install, WaitForPackageRegistryUpdate polls until GetCellPackage reports
 * the new package. Both methods report whether a change was attempted; neither checks that the
 * flash or install worked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;


namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Brings the EM7430 modem's carrier images to the five of build 02.30.01.01 that the
        /// c7430 resources carry. It deletes every other image and, if any wanted one is missing,
        /// flashes all five with fdt2. It returns true when something changed or was attempted, or
        /// when the PRI or carrier list can't be read. It returns false when the images are
        /// already right or the PRI is neither 001.002 nor 001.003.
        /// </summary>
        bool ChangeEM7430Fw()
        {
            // The PRI versions of these images aren't known, so an image is matched by its build
            // id alone, the part of a GetCarriers entry after the space. Both PRIs want the same
            // five; only the resource set written below differs.
            string[] soughtBuilds = { "02.30.01.01_DOCOMO", "02.30.01.01_KDDI", "02.30.01.01_SOFTBANK", "02.30.01.01_TELSTRA", "02.30.01.01_GENERIC" };

            // retOk is first the verdict on the PRI, then is reset and rebuilt from what the image
            // loop finds.
            bool retOk = true; // true only if it looks like a cell driver might be installed this opportunity

            // Both out values are used only inside the branch where both calls returned true.
            string primaryfw;
            List<string> curFw;
            // The preferred carrier GetPriPieces reports is not used: it knows only ATT, VERIZON
            // and GENERIC, and -impref below always names the GENERIC image.
            if ((true == GetPriPieces(out primaryfw, out _)) && (true == GetCarriers(out curFw)))
            {
                // ChangeEM7430Package branches on cellPri, so this method has to run first for it
                // to see this device's PRI. When the PRI or carrier list can't be read, cellPri is
                // left as it was.
                cellPri = primaryfw;

                // The match is exact and case-sensitive. Example: PRI 001.001 sets retOk false, so
                // the block below is skipped and false is returned with no image touched. cellPri
                // is still set to 001.001, so ChangeEM7430Package falls through to its last branch
                // and changes nothing.
                if ((!primaryfw.Equals("001.003")) && (!primaryfw.Equals("001.002")))
                {
                    retOk = false;
                }

                if (true == retOk)
                {
                    // A build id is removed from this list when its image turns up in curFw, so
                    // whatever is left is missing from the modem, and the flash below runs.
                    List<string> missingBuilds = soughtBuilds.ToList();

                    // As in ChangeEM7455Fw, retOk turns true from here only if some image is
                    // deleted or some wanted image is missing.
                    retOk = false;

                    // Deletions happen inside the loop, but curFw itself is never modified, so the
                    // index stays valid.
                    for (int i=0; i < curFw.Count; ++i)
                    {
                        string buildId = curFw[i].Split(' ')[1];
                        // Contains on the array compares exactly and case-sensitively, so a build
                        // differing from the five ids in any character is deleted.
                        if (!soughtBuilds.Contains(buildId))
                        {
                            // The whole entry, not just the build id, goes to DeleteCarrierFw, and
                            // its result is not checked.
                            DeleteCarrierFw(curFw[i]);
                            retOk = true; // change anything and it means a cell driver might be installed this opportunity
                        }
                        else
                        {
                            // A second entry with the same build id is also kept; its Remove finds
                            // nothing left to take out.
                            missingBuilds.Remove(buildId);
                        }
                    }

                    if (0 < missingBuilds.Count)
                    {
                        // Set before the flash, so an exception or a failed flash still reports an
                        // attempt.
                        retOk = true;

                        // Fixed name under the temp path; files left by an earlier run are
                        // overwritten by the writes below.
                        string tmpFolderPath = Path.Combine(Path.GetTempPath(), "FDT");
                        try
                        {
                            // Does nothing if the folder already exists.
                            Directory.CreateDirectory(tmpFolderPath);
                            File.WriteAllBytes(Path.Combine(tmpFolderPath, "GobiApi.dll"), Properties.Resources.cFdt_GobiApi);
                            // The DLL is written beside fdt2.exe so the tool can load it from its
                            // own folder.
                            File.WriteAllBytes(Path.Combine(tmpFolderPath, "fdt2.exe"), Properties.Resources.cFdt_fdt2);

                            // Any PRI other than 001.002 that reaches this point is 001.003, so
                            // the else branch writes the 5223 resource set.
                            if (primaryfw.Equals("001.002"))
                            {
                                // Both resource sets are written under the same names, so only the
                                // bytes differ between the two PRIs.
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01.cwe"), Properties.Resources.c7430_5048_SWI9X30C_02Cwe);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_DOCOMO.nvu"), Properties.Resources.c7430_5048_SWI9X30C_02_DOCOMO_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_KDDI.nvu"), Properties.Resources.c7430_5048_SWI9X30C_02_KDDI_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_SOFTBANK.nvu"), Properties.Resources.c7430_5048_SWI9X30C_02_Softbank_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_TELSTRA.nvu"), Properties.Resources.c7430_5048_SWI9X30C_02_TELSTRA_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_GENERIC.nvu"), Properties.Resources.c7430_5048_SWI9X30C_02_Generic_Nvu);
                            }
                            else
                            {
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01.cwe"), Properties.Resources.c7430_5223_SWI9X30C_02Cwe);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_DOCOMO.nvu"), Properties.Resources.c7430_5223_SWI9X30C_02_DOCOMO_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_KDDI.nvu"), Properties.Resources.c7430_5223_SWI9X30C_02_KDDI_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_SOFTBANK.nvu"), Properties.Resources.c7430_5223_SWI9X30C_02_Softbank_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_TELSTRA.nvu"), Properties.Resources.c7430_5223_SWI9X30C_02_TELSTRA_Nvu);
                                File.WriteAllBytes(Path.Combine(tmpFolderPath, "SWI9X30C_02.30.01.01_GENERIC.nvu"), Properties.Resources.c7430_5223_SWI9X30C_02_GENERIC_Nvu);
                            }

                            // The file names are the same for both PRIs, so one command line serves
                            // both. Every file name here has to match a file written above.
                            string cmdLnArgs = "-d g5k -fd \"" + tmpFolderPath + "\" -a -mi -f SWI9X30C_02.30.01.01.cwe ";
                            // The folder path above is quoted because a temp path may hold spaces.
                            // Each added piece ends with a space so the next one joins cleanly,
                            // and -force, added last, has none.
                            cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC.nvu ";
                            cmdLnArgs += "SWI9X30C_02.30.01.01_DOCOMO.nvu ";
                            cmdLnArgs += "SWI9X30C_02.30.01.01_KDDI.nvu ";
                            cmdLnArgs += "SWI9X30C_02.30.01.01_SOFTBANK.nvu ";
                            cmdLnArgs += "SWI9X30C_02.30.01.01_TELSTRA.nvu ";
                            cmdLnArgs += "-impref SWI9X30C_02.30.01.01.cwe ";
                            cmdLnArgs += "SWI9X30C_02.30.01.01_GENERIC.nvu ";
                            cmdLnArgs += "-force";

                            // Logged before the tool starts, so the log shows the attempt even if
                            // Start throws.
                            LogMessage("Updating cell modem carrier FW");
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
                            // Start throws if fdt2.exe can't be run; the catch logs it, and retOk
                            // stays true.
                            applyFw.Start();
                            // Both redirected streams are read asynchronously, so fdt2 is not
                            // blocked by a full pipe; no handler is attached, so the lines are
                            // discarded.
                            applyFw.BeginOutputReadLine();
                            applyFw.BeginErrorReadLine();
                            // As in ChangeEM7455Fw, neither the wait result nor the exit code is
                            // read.
                            applyFw.WaitForExit(180 * 1000);
                            // Dispose only frees the handle; it does not end fdt2 if the 180 s
                            // wait ran out.
                            applyFw.Dispose();
                        }
                        catch (Exception pe)
                        {
                            LogMessage("Exception updating carrier FW: " + pe.Message);
                        }
                        finally
                        {
                            // Runs whether the flash finished, timed out or threw; a failed delete
                            // is ignored, and the folder is reused on the next run.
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
                    }
                }
            }
            else
            {
                // retOk is still true here, and cellPri keeps whatever value it had before.
                LogMessage("Failed to retrieve PRI or carrier list");
            }

            // True means an image was deleted, a flash was attempted or the modem could not be
            // read, not that the images are now right.
            return retOk;
        }

        /// <summary>
        /// Installs the EM7430 5048 driver package when the PRI is 001.002 and the installed
        /// package is not already 5048, first removing a known older package. It installs 5223
        /// when cellPri is empty. It returns true whenever an install is attempted, whether or not
        /// it succeeds. It relies on cellPri set by ChangeEM7430Fw; a null cellPri makes Equals
        /// throw.
        /// </summary>
        bool ChangeEM7430Package()
        {
            // Stays false unless one of the install branches below runs.
            bool retOk = false;

            // All PRI tests are exact ordinal comparisons. PRI 001.002 is the one that gets 5048,
            // and if cellPackage is already _5048 nothing happens.
            if (cellPri.Equals("001.002"))
            {
                // Any other package, Unknown and Invalid included, leads to an install attempt.
                if (CellPackage._5048 != cellPackage)
                {
                    // Set before the uninstall and install, so a failure in either still reports
                    // an attempt.
                    retOk = true;

                    // One Process object is set up differently in each of the two uninstall
                    // branches.
                    Process process = new Process();
                    // The removal of an installed package is the same as in ChangeEM7455Package.
                    if ((CellPackage._5223 == cellPackage) || (CellPackage._5223wu == cellPackage))
                    {
                        // _5223wu is removed the same way as the patch's own 5223, through
                        // DriverInst.dll run by rundll32.
                        LogMessage("Uninstalling 5223 cell driver package");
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
                            // Waits up to 60 s; neither the wait result nor the exit code is read,
                            // and the install follows regardless.
                            process.WaitForExit(60000);
                            process.Dispose();
                        }
                        catch (Exception e1)
                        {
                            // A failed start is only logged; the pause and install below still
                            // run.
                            LogMessage("Exception starting cell driver package uninstall process: " + e1.Message);
                        }
                    }
                    else if (CellPackage._5002 == cellPackage)
                    {
                        // The message boxes in this branch are shown whatever bPassiveInstall
                        // says, so this branch waits for the user even during a passive install.
                        LogMessage("Uninstalling 5002 cell driver package");
                        MessageBox.Show(Translate(uninstall_cell_drivers));
                        // The uninstaller runs from a fixed path; if it is missing, Start throws,
                        // the error is logged, and the steps below still run.
                        process.StartInfo.FileName = @"C:\Program Files (x86)\Sierra Wireless Inc\Driver Package\unSWIDriverSetup.exe";
                        process.StartInfo.Arguments = @"-s -l  -noloc -phww -rs";
                        try
                        {
                            process.Start();
                            // Dispose only frees the handle; the sleep and the Au_ check that
                            // follow do the waiting, as in RemoveSkylightApp.
                            process.Dispose();
                        }
                        catch (Exception e2)
                        {
                            LogMessage("Exception starting cell driver package uninstall process: " + e2.Message);
                        }

                        // Gives the uninstaller time to start its Au_ copy.
                        Thread.Sleep(3 * 1000);

                        try
                        {
                            Process[] executingUi = Process.GetProcessesByName("Au_");
                            // Exactly one Au_ process is waited on with no time limit; none or
                            // several make the user confirm with OK instead.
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
                            LogMessage("Exception waiting for cell driver package uninstall process: " + e3.Message);
                        }
                    }
                    else
                    {
                        // Nothing is removed, but the 5048 install below still runs over whatever
                        // is there.
                        LogMessage("Do not uninstall unknown cell driver package");
                    }

                    // A fixed pause between removal and install, taken on every path, including
                    // the one with no uninstall.
                    Thread.Sleep(3 * 1000);

                    // The two arrays are paired by index. The carrier images in this 5048 set are
                    // the five ChangeEM7430Fw keeps.
                    if (true == UpdateDriver(
                            "7430 Cell Driver",
                            new string[]
                            {
                                "Package\\swsd007430iJuniper.inf",
                                "DPInst.xml",
                                "Package\\swsd007430ijuniper.cat",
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
                                "Package\\images\\SWI9X30C_02.30.01.01_DOCOMO.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_GENERIC.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_KDDI.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_SOFTBANK.nvu",
                                "Package\\images\\SWI9X30C_02.30.01.01_TELSTRA.nvu",
                                "Package\\sys\\amd64\\swmbbnode00.dll",
                                "Package\\sys\\x86\\swmbbnode00.dll"
                            },
                            new byte[][]
                            {
                                Properties.Resources.c7430_5048_swsd007430iJuniperInf,
                                Properties.Resources.c7430_5048_DPInstxml,
                                Properties.Resources.c7430_5048_swsd007430ijuniperCat,
                                Properties.Resources.c7430_5048_utilsCab,
                                Properties.Resources.c7430_5048_utilsx64Cab,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_arResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_csResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_daResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_deResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_elResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_esResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_fiResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_frResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_heResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_huResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_itResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_jaResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_koResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_nbResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_nlResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_plResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_ptResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_pt_brResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_ruResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_skResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_svResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_trResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_zhResDll,
                                Properties.Resources.c7430_5048_SwiFwupdateUI_zh_twResDll,
                                Properties.Resources.c7430_5048_DriverInstDll,
                                Properties.Resources.c7430_5048_DriverInst64Dll,
                                Properties.Resources.c7430_5048_installer_parametersXml,
                                Properties.Resources.c7430_5048_ReadMeTxt,
                                Properties.Resources.c7430_5048_SerialXml,
                                Properties.Resources.c7430_5048_Win10essentialXml,
                                Properties.Resources.c7430_5048_infcatfilesCab,
                                Properties.Resources.c7430_5048_SWLOCRMDll_amd64,
                                Properties.Resources.c7430_5048_swmbbser00Sys_amd64,
                                Properties.Resources.c7430_5048_SWLOCRMDll_x86,
                                Properties.Resources.c7430_5048_swmbbser00Sys_x86,
                                Properties.Resources.c7430_5048_ImageInfoXml,
                                Properties.Resources.c7430_5048_ProviderListXml,
                                Properties.Resources.c7430_5048_SWI9X30C_02Cwe,
                                Properties.Resources.c7430_5048_SWI9X30C_02_DOCOMO_Nvu,
                                Properties.Resources.c7430_5048_SWI9X30C_02_Generic_Nvu,
                                Properties.Resources.c7430_5048_SWI9X30C_02_KDDI_Nvu,
                                Properties.Resources.c7430_5048_SWI9X30C_02_Softbank_Nvu,
                                Properties.Resources.c7430_5048_SWI9X30C_02_TELSTRA_Nvu,
                                Properties.Resources.c7430_5048_swmbbnode00Dll_amd64,
                                Properties.Resources.c7430_5048_swmbbnode00Dll_x86
                            },
                            out _,
                            true))
                    {
                        // Only a true result from UpdateDriver starts the wait, which refreshes
                        // cellPackage as it polls; a false result skips the wait, and the method
                        // still returns true.
                        WaitForPackageRegistryUpdate(CellPackage._5048);
                    }
                }
            }
            else if (cellPri.Equals("001.003"))
            {
                // PRI 001.003 needs no package work here, whatever cellPackage is; its images are
                // handled by ChangeEM7430Fw.
                LogMessage("Cell driver is up to date");
                retOk = false;
            }
            else if (cellPri.Equals(""))
            {
                // This branch has no uninstall step; whatever package cellPackage names is left in
                // place.
                LogMessage("Cell driver is completely missing, installing 5223 cell driver package");
                retOk = true;

                if (true == UpdateDriver(
                        "7430 Cell Driver",
                        new string[]
                        {
                            "Package\\swsd007430iJuniper.inf",
                            "Package\\swsd007430ijuniper.cat",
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
                            "Package\\images\\SWI9X30C_02.30.01.01_DOCOMO.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_GENERIC.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_KDDI.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_NM.cwe",
                            "Package\\images\\SWI9X30C_02.30.01.01_SOFTBANK.nvu",
                            "Package\\images\\SWI9X30C_02.30.01.01_TELSTRA.nvu",
                            "Package\\sys\\amd64\\swmbbnode00.dll",
                            "Package\\sys\\x86\\swmbbnode00.dll"
                        },
                        new byte[][]
                        {
                            Properties.Resources.c7430_5223_swsd007430iJuniperInf,
                            Properties.Resources.c7430_5223_swsd007430ijuniperCat,
                            Properties.Resources.c7430_5223_utilsCab,
                            Properties.Resources.c7430_5223_utilsx64Cab,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_arResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_csResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_daResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_deResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_elResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_esResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_fiResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_frResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_heResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_huResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_itResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_jaResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_koResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_nbResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_nlResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_plResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_ptResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_pt_brResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_ruResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_skResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_svResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_trResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_zhResDll,
                            Properties.Resources.c7430_5223_SwiFwupdateUI_zh_twResDll,
                            Properties.Resources.c7430_5223_DriverInstDll,
                            Properties.Resources.c7430_5223_DriverInst64Dll,
                            Properties.Resources.c7430_5223_infcatfilesCab,
                            Properties.Resources.c7430_5223_swmbbser00Sys_amd64,
                            Properties.Resources.c7430_5223_swmbbser00Sys_x86,
                            Properties.Resources.c7430_5223_installer_parametersXml,
                            Properties.Resources.c7430_5223_ReadMeTxt,
                            Properties.Resources.c7430_5223_SerialXml,
                            Properties.Resources.c7430_5223_Win10essentialXml,
                            Properties.Resources.c7430_5223_ImageInfoXml,
                            Properties.Resources.c7430_5223_ProviderListXml,
                            Properties.Resources.c7430_5223_SWI9X30C_02_DOCOMO_Nvu,
                            Properties.Resources.c7430_5223_SWI9X30C_02_GENERIC_Nvu,
                            Properties.Resources.c7430_5223_SWI9X30C_02_KDDI_Nvu,
                            Properties.Resources.c7430_5223_SWI9X30C_02Cwe,
                            Properties.Resources.c7430_5223_SWI9X30C_02_Softbank_Nvu,
                            Properties.Resources.c7430_5223_SWI9X30C_02_TELSTRA_Nvu,
                            Properties.Resources.c7430_5223_swmbbnode00Dll_amd64,
                            Properties.Resources.c7430_5223_swmbbnode00Dll_x86
                        },
                        out _,
                        true))
                {
                    // GetCellPackage reports _5223 only when it also finds a driver store folder
                    // starting with the patch inf, which it picks from cellType. If the cellType
                    // field is not TypeEM7430, it looks for the 7455 inf, sees _5223wu, and the
                    // wait runs to its timeout.
                    WaitForPackageRegistryUpdate(CellPackage._5223);
                }
            }
            else
            {
                // Any other PRI ends here, including one that ChangeEM7430Fw read but rejected.
                LogMessage("Cell module type unknown, not making any changes");
                retOk = false;
            }

            // True means an uninstall or install was attempted, not that it succeeded.
            return retOk;
        }
    }
}
