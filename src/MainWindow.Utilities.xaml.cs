namespace MS3_Patch {
    public partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Makes sure M2Svc is registered and running from a signed M2Svc.exe in dorneBexFolder. An
        /// unsigned exe is replaced and its service re-registered. Returns false on any sc.exe
        /// timeout or unexpected exit code, so callers can stop the patch.
        /// </summary>
        private bool CheckAndUpdateM2Svc() {
            bool bAddNew = false;
            bool bServiceExists = true;
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = System.IO.Path.Combine(system32Folder, "sc.exe");
            process.StartInfo.Arguments = "query M2Svc";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            process.Start();
            if (!process.WaitForExit(10000)) {
                LogMessage("Error waiting for sc.exe to query old M2Svc service");
                process.Dispose();
                return false;
            }
            // Only exit code 1060 is read as "not installed". Any other non-zero query result
            // leaves bServiceExists true.
            if (1060 == process.ExitCode) {
                bServiceExists = false;
            }
            process.Dispose();

            string m2SvcExe = System.IO.Path.Combine(dorneBexFolder, "M2Svc.exe");
            if( System.IO.File.Exists(m2SvcExe) ) {
                // A signed exe is kept regardless of its version. Only an unsigned one is removed
                // and reinstalled.
                if( !IsFileSigned(m2SvcExe) ) {
                    // Old one is out of date and will be replaced
                    LogMessage("M2Svc.exe is out of date");
                    bAddNew = true;

                    if (bServiceExists) {
                        // Leave this here for compatibility when updating from older patches,
                        // before the update_01_13 patch.
                        LogMessage("Deleting old M2Svc service from registry");
                        process = new System.Diagnostics.Process();
                        process.StartInfo.FileName = System.IO.Path.Combine(system32Folder, "sc.exe");
                        process.StartInfo.Arguments = "delete M2Svc";
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        process.Start();
                        if (!process.WaitForExit(60000)) {
                            LogMessage("Error waiting for sc.exe to delete old M2Svc service");
                            process.Dispose();
                            return false;
                        }
                        if (0 == process.ExitCode) {
                            LogMessage("Deleted M2Svc service from the registry");
                        } else {
                            LogMessage("Error deleting M2Svc service from the registry.  sc.exe exitcode = " + process.ExitCode);
                            process.Dispose();
                            return false;
                        }
                        process.Dispose();
                    }

                    // The running service process is stopped before the delete so the exe is not
                    // in use when it is removed.
                    StopApp("M2Svc.exe");
                    System.IO.File.Delete(m2SvcExe);
                }
            } else {
                // New one needs to be added
                bAddNew = true;
            }

            // This also runs when a signed exe exists but the service does not. WriteIfNotExist
            // then leaves the file alone and only the registration and start are done.
            if (bAddNew || !bServiceExists) {
                if (!WriteIfNotExist(m2SvcExe, MS3_Patch.Properties.Resources.M2SvcExe)) {
                    return false;
                }

                process = new System.Diagnostics.Process();
                process.StartInfo.FileName = System.IO.Path.Combine(system32Folder, "sc.exe");
                process.StartInfo.Arguments = "create M2Svc binpath= \"" + m2SvcExe + "\" start= auto displayname= M2Svc";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.Start();
                if (!process.WaitForExit(60000)) {
                    LogMessage("Error waiting for sc.exe to add M2Svc service");
                    process.Dispose();
                    return false;
                }
                if (0 == process.ExitCode) {
                    LogMessage("Added new M2Svc service to the registry.");
                } else if (1073 == process.ExitCode) {
                    LogMessage("M2Svc service is already in the registry.");
                } else {
                    LogMessage("Error adding M2Svc service to the registry.  sc.exe exitcode = " + process.ExitCode);
                    process.Dispose();
                    return false;
                }
                process.Dispose();

                // Start the service
                process = new System.Diagnostics.Process();
                process.StartInfo.FileName = System.IO.Path.Combine(system32Folder, "sc.exe");
                process.StartInfo.Arguments = "start M2Svc";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.Start();
                // If the start fails, the method returns false even though the service is already
                // registered with start= auto.
                if (!process.WaitForExit(10000)) {
                    LogMessage("Error waiting for sc.exe to start M2Svc service");
                    process.Dispose();
                    return false;
                }
                if (0 == process.ExitCode) {
                    LogMessage("New M2Svc service started");
                } else {
                    LogMessage("Error starting new M2Svc service.  sc.exe exitcode = " + process.ExitCode);
                    process.Dispose();
                    return false;
                }
                process.Dispose();
            } else {
                LogMessage("M2Svc service checked");
            }
            return true;
        }

        private void UpdateShortcut(string lnkPath, string startInPath, string target, int resId = 0) {
            // CreateShortcut loads an existing .lnk, so the file is removed first to avoid
            // carrying old settings into the new shortcut.
            DeleteIfExist(lnkPath);
            var type = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(
                                    new System.Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));

            IWshRuntimeLibrary.IWshShortcut lnk =
                ((IWshRuntimeLibrary.WshShell)System.Activator.CreateInstance(type))
                    .CreateShortcut(lnkPath) as IWshRuntimeLibrary.IWshShortcut;
            lnk.TargetPath = System.IO.Path.Combine(startInPath, target);
            lnk.WindowStyle = 1;
            lnk.WorkingDirectory = startInPath;
            lnk.Save();
            // resId 0 means no localized name. Otherwise the display name comes from that string
            // resource in M2Resources.dll.
            if (resId != 0) {
                NativeMethods.SHSetLocalizedName(lnkPath, System.IO.Path.Combine(dorneBexFolder, "M2Resources.dll"), resId);
            }
        }

        /// <summary>
        /// Decides whether the touch app must run. bLaunchTouchApp starts true and turns false only
        /// when a known controller marker, a major version from 3 to 6 and three version digits are
        /// all parsed and the version meets that marker's threshold. If the tool output is missing
        /// (null), the method still returns true and the app is launched; it returns false only
        /// when parsing throws.
        /// </summary>
        private bool CheckTouchscreenProfileVersion(out bool bLaunchTouchApp) {
            bool bSuccess = true;
            bLaunchTouchApp = true;

            string touchInfo = ReadRawTouchInfo();
            if (touchInfo != null) {
                try {
                    bool bMask6001 = false;
                    bool bMask7500 = false;
                    bool bMask6000 = false;
                    bool bMask7501FBGA = false;
                    bool bMask7501PoP = false;
                    // Markers are tried in a fixed order and the first match wins, so output
                    // holding more than one marker is judged by the earliest one checked here.
                    // Exactly one mask flag is set whenever i >= 0.
                    int i = touchInfo.IndexOf("46 49 4E ");
                    if (i >= 0) {
                        bMask6001 = true;
                    }
                    if (i < 0) {
                        i = touchInfo.IndexOf("46 53 54 ");
                        if (i >= 0) {
                            bMask6000 = true;
                        }
                    }
                    if (i < 0) {
                        i = touchInfo.IndexOf("47 4C 56 ");
                        if (i >= 0) {
                            bMask7500 = true;
                        }
                    }
                    if (i < 0) {
                        i = touchInfo.IndexOf("53 54 59 ");
                        if (i >= 0) {
                            bMask7501FBGA = true;
                        }
                    }
                    if (i < 0) {
                        i = touchInfo.IndexOf("57 45 54 ");
                        if (i >= 0) {
                            bMask7501PoP = true;
                        }
                    }

                    if (i >= 0) {
                        // All five markers are 9 characters long, so skipping by the length of
                        // this one is correct whichever marker matched.
                        i += "46 49 4E ".Length;
                        int iMajorVer = -1;
                        // The major version is the character right after "30 3". For example, "30
                        // 35" gives iMajorVer 5. If that character is a hex letter, int.Parse
                        // throws and the catch below reports failure.
                        if (touchInfo.Substring(i).StartsWith("30 3")) {
                            i += 4;
                            iMajorVer = int.Parse(touchInfo.Substring(i, 1));
                            i += 1;
                        }

                        if ((iMajorVer >= 3) && (iMajorVer <= 6)) {
                            int iVersion = 0;
                            // Three more " 3d" groups make a three-digit version. For example,
                            // after the major digit, " 31 32 33" gives 100 + 20 + 3 = 123. If any
                            // group is missing, iVersion is never compared and the app stays
                            // launched.
                            if (touchInfo.Substring(i).StartsWith(" 3")) {
                                i += 2;
                                iVersion += 100 * int.Parse(touchInfo.Substring(i, 1));
                                i += 1;
                                if (touchInfo.Substring(i).StartsWith(" 3")) {
                                    i += 2;
                                    iVersion += 10 * int.Parse(touchInfo.Substring(i, 1));
                                    i += 1;
                                    if (touchInfo.Substring(i).StartsWith(" 3")) {
                                        i += 2;
                                        iVersion += int.Parse(touchInfo.Substring(i, 1));
                                        i += 1;

                                        // Each threshold is specific to both the major version and
                                        // the marker. Adding a controller means adding a marker
                                        // search above, a flag, and a branch in every case.
                                        switch (iMajorVer) {
                                            case 3:
                                                if (bMask6001) {
                                                    if (iVersion >= FIN_03_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask6000) {
                                                    if (iVersion >= FST_03_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7500) {
                                                    if (iVersion >= GLV_03_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501FBGA) {
                                                    if (iVersion >= STY_03_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501PoP) {
                                                    if (iVersion >= WET_03_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                }
                                                break;
                                            case 4:
                                                if (bMask6001) {
                                                    if (iVersion >= FIN_04_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask6000) {
                                                    if (iVersion >= FST_04_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7500) {
                                                    if (iVersion >= GLV_04_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501FBGA) {
                                                    if (iVersion >= STY_04_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501PoP) {
                                                    if (iVersion >= WET_04_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                }
                                                break;
                                            case 5:
                                                if (bMask6001) {
                                                    if (iVersion >= FIN_05_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask6000) {
                                                    if (iVersion >= FST_05_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7500) {
                                                    if (iVersion >= GLV_05_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501FBGA) {
                                                    if (iVersion >= STY_05_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501PoP) {
                                                    if (iVersion >= WET_05_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                }
                                                break;
                                            case 6:
                                                if (bMask6001) {
                                                    if (iVersion >= FIN_06_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask6000) {
                                                    if (iVersion >= FST_06_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7500) {
                                                    if (iVersion >= GLV_06_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501FBGA) {
                                                    if (iVersion >= STY_06_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                } else if (bMask7501PoP) {
                                                    if (iVersion >= WET_06_VER) {
                                                        bLaunchTouchApp = false;
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                } catch (System.Exception ex) {
                    LogMessage("Exception parsing touch version info: " + ex.Message);
                    bSuccess = false;
                }
            }
            return bSuccess;
        }

        private void StopApp(string appName) {
            // GetProcessesByName needs the name without extension, but taskkill /im needs it with
            // one. The taskkill result is not checked, and a 10 s timeout is not reported.
            if (System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(appName)).Length > 0) {
                LogMessage("Stopping {0}", appName);
                var process2 = new System.Diagnostics.Process();
                process2.StartInfo.Verb = "runas";
                process2.StartInfo.FileName = "taskkill";
                process2.StartInfo.Arguments = "/f /im " + appName;
                process2.StartInfo.CreateNoWindow = true;
                process2.StartInfo.UseShellExecute = false;
                process2.StartInfo.RedirectStandardOutput = true;
                process2.StartInfo.RedirectStandardError  = true;
                process2.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process2.Start();
                process2.WaitForExit(10000);
                process2.Dispose();
                // The short pause gives the killed process time to release its file before a
                // caller deletes it.
                System.Threading.Thread.Sleep(100);
            }
        }

        private bool UpdateAppIfNeeded(string path, string appName, MainWindow.APP_VER_INFO vi, byte[] data) {
            return UpdateAppIfNeeded(path, appName, vi, data, out _);
        }
        
        // Stops running instances of an app, deletes the old file,
        // and writes the new one.
        // This works if the app was renamed or just updated, and
        // works the first time also.
        private bool UpdateAppIfNeeded(string path, string appName, MainWindow.APP_VER_INFO vi, byte[] data, out bool appWasUpdated) {
            bool bSuccess = true;
            appWasUpdated = false;
            int iVerStat = CompareFileVersions(System.IO.Path.Combine(path, appName), vi);
            if (iVerStat > 0) {
                LogMessage("{0} on this device is newer than what this patch contains", appName);
                return bSuccess;
            }

            if ((iVerStat == 0) && IsFileSigned(System.IO.Path.Combine(path, appName))) {
                LogMessage("{0} is up to date", appName);
                return bSuccess;
            }

            if (-2 == iVerStat) {
                LogMessage("{0} is missing", appName);
            } else {
                LogMessage("{0} is out of date", appName);
            }

            // Only .exe files are stopped, since other files have no process to end.
            if (appName.EndsWith(".exe")) {
                StopApp(appName);
            }

            if (-2 != iVerStat) {
                // Regardless of the current version (old but signed, old but not signed, or newer but not signed),
                //  the old app must be deleted and replaced with the new app.
                LogMessage("Deleting old {0}", appName);

                System.Windows.MessageBoxResult messageBoxRes = System.Windows.MessageBoxResult.Yes;
                int iTry = 0;
                // Five failed deletes 100 ms apart lead to a Yes/No prompt. iTry is never reset,
                // so after Yes every further failure prompts again at once. In passive installs
                // the answer is always No and nothing is written.
                while (System.Windows.MessageBoxResult.Yes == messageBoxRes) {
                    try {
                        System.IO.File.Delete(System.IO.Path.Combine(path, appName));
                        break;
                    } catch (System.Exception ex) {
                        LogMessage("Exception deleting {0}: " + ex.Message, appName);
                        iTry++;
                        if (iTry < 5) {
                            System.Threading.Thread.Sleep(100);
                        } else {
                            string message = "";
                            try {
                                // The translated text may lack a valid {0} placeholder. In that
                                // case the generic message without the file name is used.
                                message = System.String.Format(Translate(could_not_delete), appName);
                            } catch (System.Exception) {
                                message = Translate(could_not_delete_file);
                            }

                            if (!bPassiveInstall) {
                                messageBoxRes = System.Windows.MessageBox.Show(message, "", System.Windows.MessageBoxButton.YesNo);
                            } else {
                                messageBoxRes = System.Windows.MessageBoxResult.No;
                            }

                            if (System.Windows.MessageBoxResult.No == messageBoxRes) {
                                return false;
                            }
                        }
                    }
                }
            }

            // WriteIfNotExist never overwrites, so this write relies on the delete above having
            // removed the file.
            if (!WriteIfNotExist(System.IO.Path.Combine(path, appName), data)) {
                bSuccess = false;
            }

            appWasUpdated = true;
            return bSuccess;
        }

        /// <summary>
        /// An existing file of any content counts as success. Only a failed write returns false.
        /// </summary>
        private bool WriteIfNotExist(string filename, byte[] data) {
            bool bSuccess = true;
            try {
                if (!System.IO.File.Exists(filename)) {
                    System.IO.File.WriteAllBytes(filename, data);
                    LogMessage("Wrote new file: {0}", filename);
                } else {
                    LogMessage("{0} checked", filename);
                }
            } catch (System.Exception ex) {
                LogMessage("Exception writing file {0}: {1}", filename, ex.Message);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// One retry after 1 s covers a file that is briefly locked. A missing file is success.
        /// </summary>
        private bool DeleteIfExist(string filename) {
            bool bSuccess = true;
            try {
                if (System.IO.File.Exists(filename)) {
                    System.IO.File.Delete(filename);
                    LogMessage("Deleted old file: {0}", filename);
                }
            } catch (System.Exception)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    if (System.IO.File.Exists(filename)) {
                        System.IO.File.Delete(filename);
                        LogMessage("Deleted old file: {0}", filename);
                    }
                } catch (System.Exception exx) {
                    LogMessage("Exception deleting file {0}: " + exx.Message, filename);
                    bSuccess = false;
                }
            }
            return bSuccess;
        }

        //
        // Ye olde utilities.
        //

        private string ReadRawTouchInfo() {
            // Returns null when the tool is missing, exits non-zero or throws. The caller treats
            // null as "launch the touch app".
            string filename = System.IO.Path.Combine(profilesFolder, "MxtUpdater.exe");
            if (!System.IO.File.Exists(filename)) {
                LogMessage("Error getting touchscreen version, missing MxtUpdater.exe");
                return null;
            }

            try {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.WorkingDirectory = profilesFolder;
                process.StartInfo.FileName = System.IO.Path.Combine(profilesFolder, "MxtUpdater.exe");
                process.StartInfo.Arguments = "-regr=T38[0x00] 0x26";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError  = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.Start();
                // The output is read before the wait and stderr is drained, so a full pipe can't
                // stall the tool.
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (0 != process.ExitCode) {
                    LogMessage("Error getting touchscreen version");
                    process.Dispose();
                    return null;
                }

                process.Dispose();
                return output;
            } catch (System.Exception ex) {
                LogMessage("Exception getting touchscreen version: " + ex.Message);
                return null; // Do not continue
            }
        }

        private int CompareFileVersions(string filename, MainWindow.APP_VER_INFO vi) {
            try {
                if (!System.IO.File.Exists(filename)) {
                    return -2;
                }

                System.Diagnostics.FileVersionInfo verInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);
                if (verInfo.FileMajorPart < vi.major) {
                    return -1;
                }
                if (verInfo.FileMajorPart > vi.major) {
                    return 1;
                }

                if (verInfo.FileMinorPart < vi.minor) {
                    return -1;
                }
                if (verInfo.FileMinorPart > vi.minor) {
                    return 1;
                }

                if (verInfo.FileBuildPart < vi.build) {
                    return -1;
                }
                if (verInfo.FileBuildPart > vi.build) {
                    return 1;
                }

                if (verInfo.FilePrivatePart < vi.priv) {
                    return -1;
                }
                if (verInfo.FilePrivatePart > vi.priv) {
                    return 1;
                }

                return 0;
            } catch (System.Exception ex) {
                LogMessage("Exception in CompareFileVersions() for file {0}: " + ex.Message, filename);
                return -3;
            }
        }

        private bool IsFileSigned(string filename) {
            bool bSigned = false;

            uint dwEncoding;
            uint dwContentType;
            uint dwFormatType;
            System.IntPtr phCertStore = System.IntPtr.Zero;
            System.IntPtr phMsg       = System.IntPtr.Zero;

            if (!System.IO.File.Exists(filename)) {
                LogMessage("Missing file: " + filename);
                return bSigned;
            }

            // True only means CryptQueryObject found an embedded PKCS#7 signature block. No
            // certificate chain is evaluated in this method.
            bool fResult = NativeMethods.CryptQueryObject(NativeMethods.CERT_QUERY_OBJECT_FILE,
                filename,
                NativeMethods.CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED,
                NativeMethods.CERT_QUERY_FORMAT_FLAG_BINARY,
                0,
                out dwEncoding,
                out dwContentType,
                out dwFormatType,
                phCertStore,
                phMsg,
                System.IntPtr.Zero
                );

            if (!fResult) {
                LogMessage("No signature found for file: " + filename);
            } else {
                bSigned = true;
            }

            if (System.IntPtr.Zero != phCertStore) {
                NativeMethods.CertCloseStore(phCertStore, 0);
                phCertStore = System.IntPtr.Zero;
            }

            if (System.IntPtr.Zero != phMsg) {
                NativeMethods.CryptMsgClose(phMsg);
                phMsg = System.IntPtr.Zero;
            }

            return bSigned;
        }

        private bool IsAtPortEnabled() {
            comPortNameAt = GetComPortName("{4d36e96d-e325-11ce-bfc1-08002be10318}", CELLULAR_HW_ID_BEGIN, CELLULAR_HW_ID_END_AT);
            return comPortNameAt.Contains("COM");
        }

        private bool IsDmPortEnabled() {
            comPortNameDm = GetComPortName("{4d36e978-e325-11ce-bfc1-08002be10318}", CELLULAR_HW_ID_BEGIN, CELLULAR_HW_ID_END_DM);
            return comPortNameDm.Contains("COM");
        }

        private bool IsNmeaPortEnabled()
        {
            comPortNameNmea = GetComPortName("{4d36e978-e325-11ce-bfc1-08002be10318}", CELLULAR_HW_ID_BEGIN, CELLULAR_HW_ID_END_NMEA);
            return comPortNameNmea.Contains("COM");
        }

        private bool IsMbimPortEnabled()
        {
            // A network-class device has no PortName, so "PRESENT" is the only positive result for
            // MBIM.
            return GetComPortName("{4d36e972-e325-11ce-bfc1-08002be10318}", CELLULAR_HW_ID_BEGIN, CELLULAR_HW_ID_END_MBIM).Contains("PRESENT");
        }

        private bool IsQdloaderEnabled()
        {
            comPortNameQd = GetComPortName("{4d36e978-e325-11ce-bfc1-08002be10318}", CELLULAR_HW_ID_QD_BEGIN, CELLULAR_HW_ID_END_QD);
            return comPortNameQd.Contains("COM");
        }

        /// <summary>
        /// Returns "" when no device matches. Returns "PRESENT" when a device matches but its
        /// PortName cannot be read, and the port name otherwise. Callers test for "COM" or
        /// "PRESENT" to tell these apart.
        /// </summary>
        private string GetComPortName(string classId, string hwIdBegin, string hwIdEnd)
        {
            string comPortName = "";
            System.Guid classGuid = new System.Guid(classId);
            nint hDevInfoSet = NativeMethods.SetupDiGetClassDevs(ref classGuid, null, System.IntPtr.Zero, NativeMethods.DIGCF_PRESENT);
            if (new System.IntPtr(-1) != hDevInfoSet)  {
                try {
                    nint pBuf = System.Runtime.InteropServices.Marshal.AllocHGlobal(512);
                    NativeMethods.SP_DEVINFO_DATA da;
                    da = new NativeMethods.SP_DEVINFO_DATA();
                    da.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA));
                    // The same 512-byte buffer holds first the hardware ID and then PortName.
                    // PtrToStringAuto stops at the first null, so only the first hardware ID of
                    // each device is matched.
                    for (uint i = 0; NativeMethods.SetupDiEnumDeviceInfo(hDevInfoSet, i, ref da); i++) {
                        uint devInfoFlags;
                        uint unused;
                        bool fGetHardwareIdWorked = NativeMethods.SetupDiGetDeviceRegistryProperty(
                            hDevInfoSet,
                            ref da,
                            NativeMethods.SPDRP_HARDWAREID,
                            out devInfoFlags,
                            pBuf,
                            512,
                            out unused);

                        if (fGetHardwareIdWorked) {
                            string hwid = System.Runtime.InteropServices.Marshal.PtrToStringAuto(pBuf);
                            if (hwid.StartsWith(hwIdBegin) && hwid.EndsWith(hwIdEnd)) {
                                comPortName = "PRESENT";
                                // Reference this device's InstanceID in the registry
                                // and get the "PortName" value from the "Device Parameters" subkey.
                                nint hKey = NativeMethods.SetupDiOpenDevRegKey(
                                    hDevInfoSet,
                                    ref da,
                                    NativeMethods.DICS_FLAG_GLOBAL,
                                    0,
                                    NativeMethods.DIREG_DEV,
                                    NativeMethods.KEY_READ);
                                if (new System.IntPtr(-1) != hKey) {
                                    uint size = 512;
                                    // The buffer is zeroed so a shorter PortName is not followed
                                    // by leftover hardware-ID characters.
                                    NativeMethods.MemSet(pBuf, 0, 512);
                                    if (0 == NativeMethods.RegQueryValueEx(hKey, "PortName", System.IntPtr.Zero, out unused, pBuf, ref size)) {
                                        comPortName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(pBuf);
                                    }

                                    NativeMethods.RegCloseKey(hKey);
                                    // comPortName is already "PRESENT" here, so the scan stops at
                                    // the first matching device whose key opens. A key that fails
                                    // to open lets later devices overwrite the result.
                                    if (!comPortName.Equals("")) {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuf);
                } catch (System.Exception ex) {
                    LogMessage("Exception getting hardware IDs for Modem devices: " + ex.Message);
                } finally {
                    NativeMethods.SetupDiDestroyDeviceInfoList(hDevInfoSet);
                }
            } else {
                LogMessage("Error getting SetupDi Class Dev for network adapters");
            }

            return comPortName;
        }

        private bool IsComPortOpen() {
            // -1 is both CreateFile's failure value and the value CloseComPort restores, so it
            // marks "no port".
            return hComPort != (System.IntPtr)(-1);
        }

        private bool OpenComPort(string portName)
        {
            if (!portName.Contains("COM")) {
                LogMessage("Invalid COM port name");
                return false;
            }

            // The \\.\ device prefix lets port names beyond COM9 open. Share mode 0 keeps the port
            // exclusive until CloseComPort.
            string comPortAndName = "\\\\.\\" + portName;
            hComPort = NativeMethods.CreateFile(comPortAndName, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0, System.IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, System.IntPtr.Zero);
            if (hComPort == (System.IntPtr)(-1)) {
                LogMessage("Failed to CreateFile");
                return false;
            }

            // Set read timeout and prepare the port for reading and writing
            NativeMethods.COMMTIMEOUTS comTimeOuts = new NativeMethods.COMMTIMEOUTS();
            // A MAXDWORD interval with zero totals makes ReadFile return at once with whatever is
            // buffered, possibly 0 bytes. The drain loop in WriteComPort and the polling in
            // ReadLineComPort depend on this.
            comTimeOuts.ReadIntervalTimeout = unchecked((uint)-1);
            comTimeOuts.ReadTotalTimeoutMultiplier = 0;
            comTimeOuts.ReadTotalTimeoutConstant = 0;
            comTimeOuts.WriteTotalTimeoutMultiplier = 0;
            comTimeOuts.WriteTotalTimeoutConstant = 0;

            bool fSetTimeouts = NativeMethods.SetCommTimeouts(hComPort, ref comTimeOuts);
            if (!fSetTimeouts) {
                LogMessage("Failed to SetCommTimeouts");
                CloseComPort();
                return false;
            }

            return true;
        }

        private void CloseComPort()
        {
            if (hComPort != (System.IntPtr)(-1)) {
                NativeMethods.CloseHandle(hComPort);
                hComPort = (System.IntPtr)(-1);
                // Every close of an open port adds a 3 s wait.
                System.Threading.Thread.Sleep(3000);
            }
        }

        private bool WriteComPort(string message)
        {
            bool bSuccess = false;
            byte[] buf = new byte[32];
            // ASCII encoding turns any non-ASCII character into '?', and it is sent as such.
            byte[] tmpbuf = System.Text.Encoding.ASCII.GetBytes(message + "\r\n");
            uint dwNumBytes;
            uint dwBytesRead = 1;
            try {
                System.Threading.Thread.Sleep(100);
                responses.Clear();
                // Bytes left from earlier commands are drained and the queue is cleared, so lines
                // read next belong to this command. The loop ends on the first empty or failed
                // read.
                while (dwBytesRead > 0) {
                    bool success = NativeMethods.ReadFile(hComPort, buf, 32, out dwBytesRead, System.IntPtr.Zero);
                    if (!success) {
                        dwBytesRead = 0;
                    }
                }

                uint dwNumBytesWritten;
                // Only message plus "\r" is written, not the trailing "\n" in tmpbuf. For example,
                // "AT" encodes to 4 bytes and 3 are sent.
                dwNumBytes = (uint)(message.Length + 1);
                bool fWriteSuccess = NativeMethods.WriteFile(hComPort, tmpbuf, dwNumBytes, out dwNumBytesWritten, System.IntPtr.Zero);
                if (fWriteSuccess) {
                    if (dwNumBytesWritten == dwNumBytes) {
                        bSuccess = true;
                    } else {
                        LogMessage("Failed sending all data to modem");
                    }
                } else {
                    LogMessage("Failed sending data to modem");
                }
            } catch (System.Exception ex) {
                LogMessage("Exception setting USBCOMP: " + ex.Message);
            }

            return bSuccess;
        }

        private bool ReadLineComPort()
        {
            bool bSuccess = false;
            byte[] buf = new byte[1];
            uint dwBytesRead = 1;
            System.Text.StringBuilder response = new System.Text.StringBuilder();
            // i advances by 10 on every pass, giving 400 passes. That is at most about 4 s of 10
            // ms idle polls, or 400 single-byte reads, per line.
            for (int i = 0; i < 4000; i += 10) {
                bool bReadSuccess = NativeMethods.ReadFile(hComPort, buf, 1, out dwBytesRead, System.IntPtr.Zero);
                if (bReadSuccess) {
                    if (dwBytesRead > 0) {
                        if ('\r' != buf[0] && '\n' != buf[0]) {
                            response.Append((char)buf[0]);
                        } else  {
                            // Blank lines, such as the LF after a CR, are skipped. Only non-empty
                            // lines are queued, and the first one ends the read.
                            if (response.Length > 0) {
                                responses.Enqueue(response.ToString());
                                response.Clear();
                                bSuccess = true;
                                break;
                            }
                        }
                    } else  {
                        System.Threading.Thread.Sleep(10);
                    }
                } else  {
                    System.Threading.Thread.Sleep(10);
                }
            }

            // A partial line still buffered at timeout is queued too. Returning false when nothing
            // arrived is what ends the callers' read loops.
            if (response.Length > 0) {
                responses.Enqueue(response.ToString());
                bSuccess = true;
            }
            return bSuccess;
        }

        private bool AtCommandWithOk(string command)
        {
            bool bSuccess = false;
            if (WriteComPort(command)) {
                // Echo and other lines are dequeued and ignored until an exact "OK". An ERROR
                // reply is not recognised, so the loop runs until a read times out, about 4 s.
                while (true == ReadLineComPort()) {
                    if (responses.Count > 0 && ((string)responses.Dequeue()).Equals("OK")) {
                        bSuccess = true;
                        break;
                    }
                }
            }
            // The pause after each command also applies when the command failed.
            System.Threading.Thread.Sleep(100);
            return bSuccess;
        }

        private bool AtCommandWithCustom(string command, string response)
        {
            bool bSuccess = false;
            if (WriteComPort(command)) {
                while (true == ReadLineComPort()) {
                    // This is a substring match. The "OK" that may follow stays unread and is
                    // discarded by the drain in the next WriteComPort.
                    if (responses.Count > 0 && ((string)responses.Dequeue()).Contains(response)) {
                        bSuccess = true;
                        break;
                    }
                }
            }
            System.Threading.Thread.Sleep(100);
            return bSuccess;
        }

        private bool RebootModem()
        {
            bool bSuccess = false;
            LogMessage("Reboot cell modem");
            if (IsComPortOpen()) {
                // The plain "AT" probe runs first so the reset is sent only to a port that answers
                // OK.
                bSuccess = AtCommandWithOk("AT");
                bSuccess = bSuccess && AtCommandWithOk("AT!RESET");
            }

            if (!bSuccess) {
                LogMessage("Failed to reboot modem");
            }
            return bSuccess;
        }

        private bool DisableNmeaPort()
        {
            bool bSuccess = false;
            if (IsComPortOpen()) {
                bSuccess = AtCommandWithOk("AT");
                // Each step runs only if the one before answered OK, so USBCOMP is never sent
                // after a failed ENTERCND.
                bSuccess = bSuccess && AtCommandWithOk("AT!ENTERCND=\"A710\"");
                bSuccess = bSuccess && AtCommandWithOk("AT!USBCOMP=1,1,1009"); // MODEM NMEA DIAG MBIM
            }

            if (!bSuccess) {
                LogMessage("Failed to disable NMEA port");
            }
            return bSuccess;
        }

        private bool CheckForSimCard()
        {
            bool bSuccess = false;
            LogMessage("Test cell SIM card");
            if (IsComPortOpen()) {
                bSuccess = AtCommandWithOk("AT");
                // Success requires "READY" somewhere in a line of the CPIN reply.
                bSuccess = bSuccess && AtCommandWithCustom("AT+CPIN?", "READY");
            }
            return bSuccess;
        }

        private bool CheckModemMode(string mode)
        {
            bool bSuccess = false;
            bool bMatchesMode = false;
            if (IsComPortOpen()) {
                if (AtCommandWithOk("AT")) {
                    if (WriteComPort("AT+CFUN?")) {
                        while (true == ReadLineComPort()) {
                            if (responses.Count > 0) {
                                string response = ((string)responses.Dequeue());
                                if (response.Contains("+CFUN:")) {
                                    // "+CFUN: 1" splits into "+CFUN:" and "1", so pieces[1] is
                                    // compared with mode. Both the matching line and a later OK
                                    // line are required.
                                    string[] pieces = response.Split(new char[]{ ' ' });
                                    if (pieces.Length >= 2 && pieces[1].Equals(mode)) {
                                        bMatchesMode = true;
                                    }
                                } else if (response.Contains("OK")) {
                                    bSuccess = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return bSuccess && bMatchesMode;
        }

        private bool IsModemNormalMode() { return CheckModemMode("1"); }
        private bool IsModemLowPowerMode() { return CheckModemMode("0"); }
        private bool IsModemTestMode() { return CheckModemMode("5"); }

        private bool SetModemLowPowerMode(bool bLowPower)
        {
            bool bSuccess = false;
            if (IsComPortOpen()) {
                // A modem in test mode ("5") does not count as low power, so asking to leave low
                // power sends nothing and reports success.
                if (bLowPower) {
                    if (!IsModemLowPowerMode()) {
                        bSuccess = AtCommandWithOk("AT+CFUN=0");
                    } else {
                        bSuccess = true; // already in that mode
                    }
                } else {
                    if (IsModemLowPowerMode()) {
                        bSuccess = AtCommandWithOk("AT+CFUN=1");
                    } else {
                        bSuccess = true; // already in that mode
                    }
                }
            }
            return bSuccess;
        }

        private bool GetPriPieces(out string pri, out string carrierPreferred)
        {
            bool bSuccess = false;
            pri = "";
            carrierPreferred = "";
            if (IsComPortOpen()) {
                if (AtCommandWithOk("AT")) {
                    if (WriteComPort("AT!PRIID?")) {
                        while (true == ReadLineComPort()) {
                            if (responses.Count > 0) {
                                string response = ((string)responses.Dequeue());
                                if (response.StartsWith("Revision:")) {
                                    string[] pieces = response.Split(new char[]{ ' ' });
                                    if (pieces.Length >= 2) {
                                        pri = pieces[1];
                                    }
                                } else if (carrierPreferred.Equals("") && response.StartsWith("Carrier PRI:")) {
                                    if (response.Contains("ATT")) {
                                        carrierPreferred = "ATT";
                                    } else if (response.Contains("VERIZON")) {
                                        carrierPreferred = "VERIZON";
                                    } else if (response.Contains("GENERIC")) {
                                        carrierPreferred = "GENERIC";
                                    }
                                } else if (response.Contains("OK")) {
                                    bSuccess = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return bSuccess;
        }

        private bool GetCarriers(out System.Collections.Generic.List<string> carrierList)
        {
            bool bSuccess = false;
            carrierList = new System.Collections.Generic.List<string>();
            if (IsComPortOpen()) {
                if (AtCommandWithOk("AT")) {
                    if (WriteComPort("AT!IMAGE?")) {
                        while (true == ReadLineComPort()) {
                            if (responses.Count > 0) {
                                string response = ((string)responses.Dequeue());
                                if (response.StartsWith("PRI ")) {
                                    string[] pieces = response.Split(new char[]{ ' ' });
                                    // Only the last two space-separated pieces are kept. Lines
                                    // with fewer than 8 pieces are dropped silently.
                                    if (pieces.Length >= 8) {
                                        // "SG1 FW V5.5.0 120913"
                                        carrierList.Add(pieces[pieces.Length-2] + " " + pieces[pieces.Length-1]);
                                    }
                                } else if (response.Contains("OK")) {
                                    bSuccess = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return bSuccess;
        }

        private bool DeleteCarrierFw(string fw)
        {
            bool bSuccess = false;
            if (IsComPortOpen()) {
                // The ENTERCND step must answer OK before the image command is sent.
                if (AtCommandWithOk("AT") && AtCommandWithOk("AT!ENTERCND=\"A710\"")) {
                    // Read the FW string to pull out the name and version
        /* each block:  "PRI SG1 FW V5.5.0 120913\n" */
                    string[] pieces = fw.Split(new char[]{ ' ' });
                    // The first two pieces become the command arguments in swapped order. For
                    // example, fw "X Y" gives AT!IMAGE=0,1,,"Y","X". Further pieces are ignored.
                    if (pieces.Length >= 2) {
                        // The command to delete a FW block from the device
        /* AT!IMAGE=0,1,,"FW V5.5.0 120913","SG1" */
                        string cmd = "AT!IMAGE=0,1,,\"" + pieces[1] + "\",\"" + pieces[0] + "\"";
                        bSuccess = AtCommandWithOk(cmd);
                    }
                }
            }

            return bSuccess;
        }
    }
}
