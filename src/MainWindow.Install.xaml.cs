using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using System.Globalization;

namespace MS3_Patch
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// MainWindow Constructor
    /// </summary>
    public MainWindow()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Brings the window to foreground by showing it and Activating it
    /// </summary>
    public void BringToForeground()
    {
      if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
      {
        this.Show();
        this.WindowState = WindowState.Normal;
      }

      // According to some sources these steps gurantee that an app will be brought to foreground.
      this.Activate();
      // Toggling Topmost raises the window above the others, then clears the flag so it does not
      // stay pinned on top.
      this.Topmost = true;
      this.Topmost = false;
      this.Focus();
    }

    /// <summary>
    /// Gets the translation from localized XML strings
    /// </summary>
    /// <param name="message">Name of the string to translate</param>
    /// <returns>The translated string, or the English string if no translation was found</returns>
    private string Translate(string message)
    {
      string translation = string.Empty;
      XmlDocument document = new XmlDocument();
      CultureInfo culture = CultureInfo.CurrentCulture;
      // Parent maps a specific culture to its neutral one, so de-AT and de-DE both select "de".
      string sLanguage = culture.Parent.TwoLetterISOLanguageName;

      switch (sLanguage)
      {
        case "de":
          document.LoadXml(Properties.Resources.Strings_de);
          break;

        case "es":
          document.LoadXml(Properties.Resources.Strings_es);
          break;

        case "fr":
          document.LoadXml(Properties.Resources.Strings_fr);
          break;

        case "pt":
          document.LoadXml(Properties.Resources.Strings_pt);
          break;

        case "ko":
          // Korean, Japanese and Dutch load only when bSelvatro is set. Otherwise the document
          // stays empty and English is used.
          if (bSelvatro) document.LoadXml(Properties.Resources.Strings_ko);
          break;

        case "ja":
          if (bSelvatro) document.LoadXml(Properties.Resources.Strings_ja);
          break;

        case "nl":
          if (bSelvatro) document.LoadXml(Properties.Resources.Strings_nl);
          break;
      }
      // HasChildNodes is false when no language file was loaded, which falls through to English.
      if (document.HasChildNodes)
      {
        XmlNodeList nodeList = document.SelectNodes("root/data");
        // The loop does not stop at the first match, so with duplicate names the last one wins.
        // Every data node needs a name attribute and a value child, or this throws.
        foreach (XmlNode node in nodeList)
        {
          if (message.Equals(node.Attributes["name"].Value))
          {
            translation = node.SelectSingleNode("value").InnerText;
          }
        }
      }

      //If there was a problem finding the translation, go to English
      if (translation.Length == 0)
      {
        XmlDocument documentEnglish = new XmlDocument();
        documentEnglish.LoadXml(Properties.Resources.Strings_en);
        XmlNodeList nodeList = documentEnglish.SelectNodes("root/data");
        foreach (XmlNode node in nodeList)
        {
          if (message.Equals(node.Attributes["name"].Value))
          {
            translation = node.SelectSingleNode("value").InnerText;
          }
        }
      }

      return translation;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      string[] args = Environment.GetCommandLineArgs();
      // args[0] is the executable path, so two entries mean at least one real argument. The match
      // is case-insensitive and accepts either /passive or -passive.
      if (args.Length >= 2)
      {
        foreach (var arg in args)
        {
          if (arg.ToLower().Equals("/passive") || arg.ToLower().Equals("-passive"))
          {
            bPassiveInstall = true;
          }
        }
      }

      //Check for Mesa 3 hardware
      string manufacturer = "";
      string model = "";
      try
      {
        ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
        if (mc.GetInstances().Count != 0)
        {
          // The manufacturer must match exactly (case-sensitive) and the model by prefix. Any one
          // matching instance sets bMesa3. A null property throws, is logged, and leaves bMesa3
          // false.
          foreach (ManagementObject mo in mc.GetInstances())
          {
            manufacturer = mo["Manufacturer"].ToString();
            model = mo["Model"].ToString();

            // Make sure this is the manufacturer's hardware
            if (manufacturer.Equals("Juniper Systems, Inc."))
            {
              //Ensure this is a Mesa 3 primary MAIN board: either 28012 or 28044
              if (model.StartsWith("28012 MS3 MAIN PCBA") || model.StartsWith("28044 MS3 MAIN PCBA"))
              {
                bMesa3 = true;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exeption getting System Manufacturer: " + ex.Message);
      }

      // On failure the method stops here, so the registry reads, the title and the version checks
      // are skipped.
      if (!bMesa3)
      {
        pngTopTextError.Visibility = Visibility.Visible;
        // bSelvatro has not been read from the registry yet, so for this message ko, ja and nl
        // cultures get English.
        tbTopText.Text = Translate(only_mesa3);
        return;
      }

      //Check Registry for Current OS Version
      string sOSType = "";
      try
      {
        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
          using (RegistryKey jsKey = hklmKey.OpenSubKey("SOFTWARE\\Juniper Systems"))
          {
            // If the key is absent, jsKey is null and the exception is caught. sOSType then stays
            // empty and the title begins with "OS Patch".
            sOSType = (string)jsKey.GetValue("OSType", "");

            if (sOSType.Equals("SHC6000") || sOSType.Equals("FC-6000"))
            {
              bSelvatro = true;
            }

            // The trailing space separates the OS type from "OS Patch" in the title.
            sOSType += " ";
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exeption checking OS type: " + ex.Message);
      }

      this.Title = sOSType + "OS Patch " + PATCH_VERSION;

      buildJDate = 0;
      uint patchJDate = 0;
      uint superPatchJDate = 0;
      try
      {
        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
          using (RegistryKey jsKey = hklmKey.OpenSubKey("SOFTWARE\\Juniper Systems"))
          {
            // Missing values default to "0". A non-string value throws InvalidCastException and
            // non-numeric text throws FormatException. Both are caught, and whatever was parsed
            // before keeps its value. A failure at the first read leaves every date at 0, which
            // passes the checks below.
            buildJDate = uint.Parse((string)jsKey.GetValue("BuildJDate", "0"));
            string sPatchJDate = (string)jsKey.GetValue("PatchJDate", "0");
            // PatchJDate is either "N" or "N.M": "24330.2" gives patchJDate 24330 and
            // superPatchJDate 2. Anything after a second dot is ignored.
            if (sPatchJDate.Contains("."))
            {
              string[] sPatchJdateSplit = sPatchJDate.Split('.');
              patchJDate = uint.Parse(sPatchJdateSplit[0]);
              superPatchJDate = uint.Parse(sPatchJdateSplit[1]);
            }
            else
            {
              patchJDate = uint.Parse(sPatchJDate);
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception getting OS version: " + ex.Message);
      }

      tbCurrentOs.Text = Translate(current_os) + buildJDate;
      if (patchJDate == 0)
      {
        tbCurrentPatch.Text = Translate(patch_level_none);
      }
      else
      {
        tbCurrentPatch.Text = Translate(current_patch_level) + patchJDate + "." + superPatchJDate;
      }

      // Output for debugging purpose
      LogMessage(tbCurrentOs.Text);
      LogMessage(tbCurrentPatch.Text);
      LogMessage("Running Patch Version " + PATCH_VERSION + "." + PATCH_SUB_VERSION);

      // A build date above PATCH_VERSION stops here, before the BIOS is queried.
      if (buildJDate > PATCH_VERSION)
      {
        pngTopTextWarning.Visibility = Visibility.Visible;
        tbTopText.Text = Translate(os_is_newer);
        return;
      }
      // Reapplying the same level is allowed: 24330 or 24330.0 proceeds, while 24330.1 or 24331
      // stops. A patch level of 0 always passes this check.
      if (patchJDate > PATCH_VERSION || (patchJDate == PATCH_VERSION && superPatchJDate > PATCH_SUB_VERSION))
      {
        pngTopTextWarning.Visibility = Visibility.Visible;
        tbTopText.Text = Translate(patch_is_newer);
        return;
      }

      // Check BIOS version to make sure this config is supported
      // We don't need to do this for Mesa 2 since there are no prior patches to Mesa2
      string sCurrBiosVersion = "Error";
      try
      {
        ManagementClass mc = new ManagementClass("Win32_BIOS");
        if (mc.GetInstances().Count != 0)
        {
          foreach (ManagementObject mo in mc.GetInstances())
          {
            // Only the first Win32_BIOS instance is read. With no instances the version stays
            // "Error" and fails the parse.
            sCurrBiosVersion = mo["SMBIOSBIOSVersion"].ToString();
            break;
          }
        }
      }
      catch (Exception)
      {
        pngTopTextError.Visibility = Visibility.Visible;
        tbTopText.Text = Translate(error_getting_curr_bios);
        return;
      }

      // Parse the Current BIOS Version
      string[] curBiosVersionSplitString = sCurrBiosVersion.Split('.');
      int curBiosVersionMajor = -1;
      int curBiosVersionMinor = -1;
      // Only the first two dot-separated parts are used: "1.48" and "1.48.3" both give 1 and 48. A
      // value with no dot, including the "Error" default, leaves both at -1 and is rejected below.
      if (curBiosVersionSplitString.Length >= 2)
      {
        if (int.TryParse(curBiosVersionSplitString[0], out int verMajor))
        {
          curBiosVersionMajor = verMajor;
          if (int.TryParse(curBiosVersionSplitString[1], out int verMinor))
          {
            curBiosVersionMinor = verMinor;
          }
          else
          {
            // See if the BIOS build has an extension to the minor version
            string minor = curBiosVersionSplitString[1];
            // Trailing non-digits are cut from the minor part, so "48b" becomes "48". A minor part
            // that starts with a non-digit becomes empty, fails to parse and is rejected.
            for (int i = 0; i < minor.Length; i++)
            {
              if (minor[i] < '0' || minor[i] > '9')
              {
                minor = minor.Substring(0, i);
                break;
              }
            }
            if (int.TryParse(minor, out int verMinor2))
            {
              curBiosVersionMinor = verMinor2;
            }
            else
            {
              pngTopTextError.Visibility = Visibility.Visible;
              tbTopText.Text = Translate(error_getting_curr_bios);
              return;
            }
          }
        }
      }
      // This also catches a non-numeric major part, which leaves both values at -1.
      if (curBiosVersionMajor < 0 || curBiosVersionMinor < 0)
      {
        pngTopTextError.Visibility = Visibility.Visible;
        tbTopText.Text = Translate(error_getting_curr_bios);
        return;
      }
      // The minimum supported BIOS is 1.48. 0.x and 1.47 are rejected; 1.48 and any 2.x or later
      // are accepted.
      if ((curBiosVersionMajor <= 0 || (1 == curBiosVersionMajor && curBiosVersionMinor < 48)) && bMesa3)
      {
        pngTopTextError.Visibility = Visibility.Visible;
        tbTopText.Text = Translate(error_unsupported_bios_version);
        return;
      }

      //Else, we can update the OS to the newest patch
      tbTopText.Text = Translate(save_and_close);
      btnUpdate.Content = string.Format(Translate(update_to_patch_level), PATCH_VERSION);
      spUpdate.Visibility = Visibility.Visible;

      btnDetails.Content = Translate(details);

      if (bPassiveInstall)
      {
        // Passive mode skips the button. The handler is called with a null sender and null args,
        // so it must not use them.
        BtnUpdate_Click(null, null);
      }
    }

    private void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
      // Hiding the update panel keeps the button from starting a second install.
      tbTopText.Visibility = Visibility.Hidden;
      spUpdate.Visibility = Visibility.Hidden;
      spDetails.Visibility = Visibility.Visible;
      tbCurrentPatch.Text = Translate(patch_level_updating);

      Thread updateFilesThread = new Thread(UpdateFilesThread)
      {
        IsBackground = true  // Users can shutdown the app by kile process manager if there is a freeze
      };
      updateFilesThread.Start();

      System.Threading.Thread progBarThread = new System.Threading.Thread(ProgressBarThread);
      // Background threads end with the process, so closing the window stops the update partway
      // through.
      progBarThread.IsBackground = true;
      showProgress = true;
      progBarThread.Start();
    }

    /// <summary>
    /// Checks the different fields of two DRIVER_VER_INFO structs
    /// </summary>
    /// <param name="vi1">Driver version info 1</param>
    /// <param name="vi2">Driver version info 2</param>
    /// <returns>Same integer semantics as memcmp</returns>
    private int CompareDriverVersions(DRIVER_VER_INFO vi1, DRIVER_VER_INFO vi2)
    {
      // Lexicographic: date first, then the version fields, so a later date wins even with a lower
      // version number. Example: (2017,11,29,40,14393,1,5630) against
      // (2017,5,16,40,14393,9876,4679) returns 1 on the month alone. Results are only -1, 0 or 1.
      if (vi1.year < vi2.year)
        return -1;
      if (vi1.year > vi2.year)
        return 1;

      if (vi1.month < vi2.month)
        return -1;
      if (vi1.month > vi2.month)
        return 1;

      if (vi1.day < vi2.day)
        return -1;
      if (vi1.day > vi2.day)
        return 1;

      if (vi1.major < vi2.major)
        return -1;
      if (vi1.major > vi2.major)
        return 1;

      if (vi1.minor < vi2.minor)
        return -1;
      if (vi1.minor > vi2.minor)
        return 1;

      if (vi1.build < vi2.build)
        return -1;
      if (vi1.build > vi2.build)
        return 1;

      if (vi1.priv < vi2.priv)
        return -1;
      if (vi1.priv > vi2.priv)
        return 1;

      return 0;
    }

    /// <summary>
    /// Tells us if we should install a driver with a version.  It will always return 
    /// true if the driver should be installed unless the version is the same
    /// </summary>
    /// <param name="versionCompare">Result of comparing existing driver version to driver we are applying.
    /// the value of versionCompare should be the result of calling CompareDriverVersions</param>
    /// <param name="deviceName">Device name of driver we are trying to install</param>
    /// <param name="bForce">If true we replace even newer drivers with the force flag</param>
    /// <returns>true if we should install the driver</returns>
    private bool ShouldWeUpdateDriver(int versionCompare, string deviceName, bool bForce)
    {
      // versionCompare must come from CompareDriverVersions(installed, patch): negative means the
      // installed driver is older. Swapping the arguments inverts every decision here.
      if (0 == versionCompare)       // Versions are equal
      {
        LogMessage("The {0} is up to date", deviceName);
        return false;
      }
      if (versionCompare < 0)   // New driver is newer
      {
        LogMessage("The {0} is out of date", deviceName);
        return true;
      }
      // Else the driver we have is more recent than what the patch has
      if (bForce)
      {
        // Force the overwrite
        LogMessage("The {0} will be forced back", deviceName);
        return true;
      }
      else
      {
        // Don't force the overwrite
        LogMessage("The {0} is newer than what this patch contains", deviceName);
        return false;
      }
    }

    /// <summary>
    /// This function can be used to install a driver, but it will show an error if the driver being replaced is being used
    /// In this case we need to install the driver and then the machine needs to be rebooted as soon as possible.  Do not install 
    /// drivers in-use with this function or it will leave the driver in an inconsisten state.
    /// 
    /// In the case of all our drivers, if you need to update an in-use driver, install it with the function UpdateDriver_NoReboot
    /// and remove the driver with the function UninstallDriver
    /// </summary>
    /// <param name="driverName">Name of driver used in error message logging</param>
    /// <param name="driverFilePaths">Array of strings for all the files in a driver</param>
    /// <param name="driverFileData">Array of bytes for each file in a driver</param>
    /// <param name="bResetRequired">out boolean.  If the function is successful, then it returns
    /// TRUE in this param if a reboot is required for the change to take effect</param>
    /// <param name="ignoreErr259">If the driver tries to install, and an existing driver is in use, this function
    /// will return false, and bResetRequired will be false when this function returns.  Recall this function
    /// considers an in-use driver an error.  Then we return false and get the last Win32 error.  
    /// Win32 error 259 means attempting to install while another driver is running.  This error code should be ignored 
    /// when replacing an in-use driver with the UpdateFiles_NoReboot technique.</param>
    /// <returns>bool.  Returns TRUE if the driver was installed/updated successfully.  FALSE if it was not</returns>
    private bool UpdateDriver(string driverName, string[] driverFilePaths, byte[][] driverFileData, out bool bResetRequired, bool ignoreErr259 = true)
    {
      bool bResult = true;
      bResetRequired = false;

      // make sure the temp folder exists
      string driverPath = Path.Combine(Path.GetTempPath(), driverName);
      try
      {
        if (Directory.Exists(driverPath))
        {
          Directory.Delete(driverPath, true);
        }
        Directory.CreateDirectory(driverPath);

        // driverFilePaths and driverFileData are parallel arrays. Paths may include subfolders,
        // which are created here.
        for (int i = 0; i < driverFilePaths.Length; ++i)
        {
          string fullPath = Path.Combine(driverPath, driverFilePaths[i]);
          Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
          File.WriteAllBytes(fullPath, driverFileData[i]);
        }

        bool bResetRequiredLocal = false;
        // driverFilePaths[0] must be the INF file. An empty array throws here and the method
        // returns false.
        bool bRet = NativeMethods.DiInstallDriver(IntPtr.Zero, Path.Combine(driverPath, driverFilePaths[0]), 0, out bResetRequiredLocal);
        // Read right after the call, before logging or any other call can overwrite the last
        // error.
        int iWin32Err = Marshal.GetLastWin32Error();
        // The reboot flag is passed on even when the install reports failure.
        if (bResetRequiredLocal)
        {
          bResetRequired = true;
        }

        if (bRet)
        {
          LogMessage("Success installing {0}", driverName);
        }
        else if (ignoreErr259 && iWin32Err == 259)
        {//ERROR_NO_MORE_ITEMS
          LogMessage("Success installing {0}", driverName);
        }
        else
        {
          LogMessage("Error {0} installing {1}", iWin32Err.ToString(), driverName);
          bResult = false;
        }

      }
      catch (Exception ex)
      {
        LogMessage("Exception installing {0} driver: " + ex.Message, driverName);
        bResult = false;
      }
      finally
      {
        if (Directory.Exists(driverPath))
        {
          // ignore failures if the files are still in use
          try
          {
            Directory.Delete(driverPath, true);
          }
          catch (Exception) { }
        }
      }

      return bResult;
    }

    /// <summary>
    /// This function can be used to uninstall a driver
    /// </summary>
    /// <param name="driverName">Name of driver used in error message logging</param>
    /// <param name="driverInf">String representing the full path of the INF file for an already installed driver</param>
    /// <param name="bResetRequired">out boolean.  If the function is successful, then it returns
    /// TRUE in this param if a reboot is required for the change to take effect</param>
    /// <returns>bool.  Returns TRUE if the driver was uninstalled successfully.  FALSE if it was not</returns>
    private bool UninstallDriver(string driverName, string driverInf, out bool bResetRequired)
    {
      bool bResult = true;
      bResetRequired = false;

      // A missing INF counts as success, with no reboot needed.
      if (File.Exists(driverInf))
      {
        bool bResetRequiredLocal = false;
        if (NativeMethods.DiUninstallDriver(IntPtr.Zero, driverInf, 0, out bResetRequiredLocal))
        {
          LogMessage("Success uninstalling {0}", driverName);
          if (bResetRequiredLocal)
          {
            bResetRequired = true;
          }
        }
        else
        {
          LogMessage("Error uninstalling {0}", driverName);
          bResult = false;
        }
      }

      return bResult;
    }

    /// <summary>
    /// This function will update the emmc, first reading the revision format and making sure the
    /// emmc needs to be updated.  The resulting file has the Auto FLASH Full Power-off and 
    /// Retention features enabled per Micron's guidelines
    /// </summary>
    /// <param name="bResetRequired">ref.  returns TRUE if the emmc was updated, because then a reboot is required</param>
    /// <returns>TRUE if the function succeeded, or the emmc did not require updating</returns>
    private bool UpdateEmmcFirmware(ref bool bResetRequired)
    {
      bool bSuccess = false;

      // make sure the temp folder exists
      string storFirmwarePath = Path.Combine(Path.GetTempPath(), "{D151B2ED-C738-4D9A-8FA1-F2521422A76A}");
      try
      {
        Directory.CreateDirectory(storFirmwarePath);
        File.WriteAllBytes(Path.Combine(storFirmwarePath, "WTTLog.dll"), Properties.Resources.WTTLogDll);
        File.WriteAllBytes(Path.Combine(storFirmwarePath, "StorFirmware.exe"), Properties.Resources.StorFirmwareExe);

        Process cmdLine = new Process();
        cmdLine.StartInfo.WorkingDirectory = storFirmwarePath;
        cmdLine.StartInfo.FileName = Path.Combine(storFirmwarePath, "StorFirmware.exe");
        cmdLine.StartInfo.Arguments = "-info Disk 0";
        cmdLine.StartInfo.CreateNoWindow = true;
        cmdLine.StartInfo.UseShellExecute = false;
        cmdLine.StartInfo.RedirectStandardOutput = true;
        cmdLine.StartInfo.RedirectStandardError = true;
        cmdLine.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        cmdLine.Start();
        // The output is read before the wait and stderr is drained, so a full pipe can't stall
        // the tool. A nonzero exit code returns false without attempting the upgrade.
        cmdLine.BeginErrorReadLine();
        string output = cmdLine.StandardOutput.ReadToEnd();
        cmdLine.WaitForExit();
        if (cmdLine.ExitCode != 0)
        {
          LogMessage("Error reading eMMC Firmware version");
          cmdLine.Dispose();
          return false;
        }
        cmdLine.Dispose();

        // Matching is case-sensitive, and only the first revision is accepted in two casings. Only
        // these three revisions trigger the upgrade.
        if (output.Contains("Revision: 56230a17") || output.Contains("Revision: 56230A17") ||
            output.Contains("Revision: 79230618") || output.Contains("Revision: 04140619"))
        {//update eMMC Firmware
          string orig_eMMC_firmware;
          if (output.Contains("Revision: 56230a17") || output.Contains("Revision: 56230A17"))
          {
            LogMessage("eMMC Firmware is out of date, revision: 56230a17");
            orig_eMMC_firmware = "56230a17";
          }
          else if (output.Contains("Revision: 79230618"))
          {
            LogMessage("eMMC Firmware is out of date, revision: 79230618");
            orig_eMMC_firmware = "79230618";
          }
          else if (output.Contains("Revision: 04140619"))
          {
            LogMessage("eMMC Firmware is out of date, revision: 04140619");
            orig_eMMC_firmware = "04140619";
          }
          else
          {
            LogMessage("eMMC Firmware is out of date");
            orig_eMMC_firmware = "unknown";
          }

          //Record the original firmware revision in registry prior to updating firmware,
          //unless it has already been recorded
          using (Microsoft.Win32.RegistryKey hklmKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
          {
            // Passing true opens the key writable, which SetValue needs.
            using (Microsoft.Win32.RegistryKey jsKey = hklmKey.OpenSubKey("SOFTWARE\\Juniper Systems", true))
            {
              string regVal = (string)jsKey.GetValue("orig_eMMC_firmware");
              if (regVal == null)
              {
                jsKey.SetValue("orig_eMMC_firmware", orig_eMMC_firmware);
              }
            }
          }

          File.WriteAllBytes(Path.Combine(storFirmwarePath, "IO4m0aC1045001801M110000C622.fluf"), Properties.Resources.IO4m0aC1045001801M110000C622Fluf);

          cmdLine = new Process();
          cmdLine.StartInfo.WorkingDirectory = storFirmwarePath;
          cmdLine.StartInfo.FileName = Path.Combine(storFirmwarePath, "StorFirmware.exe");
          cmdLine.StartInfo.Arguments = "-upgrade Disk 0 1 IO4m0aC1045001801M110000C622.fluf";
          cmdLine.StartInfo.CreateNoWindow = true;
          cmdLine.StartInfo.UseShellExecute = false;
          cmdLine.StartInfo.RedirectStandardOutput = true;
          cmdLine.StartInfo.RedirectStandardError = true;
          cmdLine.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          cmdLine.Start();
          cmdLine.BeginOutputReadLine();
          cmdLine.BeginErrorReadLine();
          cmdLine.WaitForExit();
          if (cmdLine.ExitCode != 0)
          {
                LogMessage("Error updating eMMC Firmware version");
                cmdLine.Dispose();
                return false;
            }
          cmdLine.Dispose();

                // A reboot is requested only when the upgrade ran and exited with 0.
                bResetRequired = true;
                bSuccess = true;
        }
        else if(output.Contains("Revision: 55040919"))
        {
                LogMessage("eMMC Firmware is up to date");
                bSuccess = true;
        }
        else if (output.Contains("Revision: "))
        {
                LogMessage("eMMC Firmware is unknown (possibly newer than this patch contains)");
                bSuccess = true;
        }
        else
        {
          LogMessage("Error parsing for eMMC Firmware Revision");
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception checking or updating eMMC firmwre: " + ex.Message);
      }
      finally
      {
        // This also runs after the early returns inside try. An exception thrown here is not
        // caught and leaves the method.
        Directory.Delete(storFirmwarePath, true);
      }

      return bSuccess;
    }
    
    /// <summary>
    /// Verifies the registry and power settings this patch requires, updating them if they are not correct.
    /// </summary>
    /// <param name="bResetRequired">ref.  Set to TRUE if a power setting was changed</param>
    /// <returns>TRUE on success</returns>
    private bool UpdateRegistry(ref bool bResetRequired)
    {
      bool bSuccess = true;

      // Disable Bluetooth advertising
      bSuccess &= CheckAndFixRegistry("SOFTWARE\\Microsoft\\PolicyManager\\current\\device\\Bluetooth", "AllowAdvertising", 0, RegistryValueKind.DWord);
      // Update support URL on Mesa 3
      string osType = "";
      try
      {
        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
          using (RegistryKey jsKey = hklmKey.OpenSubKey("SOFTWARE\\Juniper Systems"))
          {
            string tmpOsType = (string)jsKey.GetValue("OSType");
            if (tmpOsType != null)
            {
              osType = tmpOsType;
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception checking OSType registry: " + ex.Message);
      }
      // The support URL is written only when OSType equals exactly this value, compared
      // case-sensitively.
      if (osType.Equals("Mesa3"))
      {
        bSuccess &= CheckAndFixRegistry("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\OEMInformation", "SupportURL", "https://vendor.example/support/", Microsoft.Win32.RegistryValueKind.String);
      }

      // Both flags start true, so a missing key, a missing value or a read failure makes both
      // settings get rewritten. A flag cleared before an exception stays cleared.
      bool bNeedsFixDC = true;
      bool bNeedsFixAC = true;
      // Update critical battery level: make sure the critical battery level is set to ZERO
      try
      {
        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
          using (RegistryKey batteryBackupLevelKey = hklmKey.OpenSubKey(
            USER_POWER_SCHEME_REG_PATH + "\\" + POWER_SCHEME_BALANCED + "\\" + SUB_GUID_BATTERY + "\\" + SETTING_GUID_CRITICAL_BATTERY_LEVEL))
          {
            var value = batteryBackupLevelKey.GetValue(AC_SETTING_INDEX);
            // The cast requires a DWord value. Any other kind throws into the catch below.
            if (value != null && (int)value == 0)
            {
              bNeedsFixAC = false;
            }
            value = batteryBackupLevelKey.GetValue(DC_SETTING_INDEX);
            if (value != null && (int)value == 0)
            {
              bNeedsFixDC = false;
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception opening registry for powercfg: " + ex.Message);
      }
      if (bNeedsFixAC)
      {
        bSuccess &= SetPowerConfig(SUB_GUID_BATTERY, SETTING_GUID_CRITICAL_BATTERY_LEVEL, CRITICAL_BATTERY_INDEX.ToString(), true, "critical battery level setting");
        // bResetRequired is set whenever a fix is attempted, even if powercfg fails.
        bResetRequired = true;
      }
      if (bNeedsFixDC)
      {
        bSuccess &= SetPowerConfig(SUB_GUID_BATTERY, SETTING_GUID_CRITICAL_BATTERY_LEVEL, CRITICAL_BATTERY_INDEX.ToString(), false, "critical battery level setting");
        bResetRequired = true;
      }

      return bSuccess;
    }

    internal bool SetPowerConfig(string subGuid, string settingGuid, string index, bool bAc, string message)
    {
      bool bSuccess = true;
      Process cmdLine = new Process();
      cmdLine.StartInfo.FileName = Path.Combine(system32Folder, "powercfg.exe");
      if (bAc)
      {
        cmdLine.StartInfo.Arguments = "-SETACVALUEINDEX ";
      }
      else
      {
        cmdLine.StartInfo.Arguments = "-SETDCVALUEINDEX ";
      }
      // Builds, for example, "-SETDCVALUEINDEX <scheme> <subGuid> <settingGuid> 0".
      cmdLine.StartInfo.Arguments += POWER_SCHEME_BALANCED + " " + subGuid + " " + settingGuid + " " + index;
      cmdLine.StartInfo.CreateNoWindow = true;
      cmdLine.StartInfo.UseShellExecute = false;
      cmdLine.StartInfo.RedirectStandardOutput = true;
      cmdLine.StartInfo.RedirectStandardError = true;
      cmdLine.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      if (!cmdLine.Start())
      {
        LogMessage("Error starting powercfg.exe");
        bSuccess = false;
      }
      else
      {
        // Waits at most 5000 ms, and a timeout counts as failure.
        if (!cmdLine.WaitForExit(5000))
        {
          LogMessage("Error waiting for powercfg.exe to update " + (bAc ? "AC" : "DC") + " " + message);
          bSuccess = false;
        }
        else
        {
          if (0 != cmdLine.ExitCode)
          {
            LogMessage("Error updating " + (bAc ? "AC" : "DC") + " " + message);
            bSuccess = false;
          }
          else
          {
            LogMessage("Updated " + (bAc ? "AC " : "DC ") + message);
          }
        }
      }
      cmdLine.Dispose();

      return bSuccess;
    }

    /// <summary>
    /// Verifies a registry item, updating it to the proper value if it is not correct.
    /// </summary>
    /// <param name="subKey">subKey to create</param>
    /// <param name="name">Name of registry value to update</param>
    /// <param name="value">Value to check</param>
    /// <param name="kind">Kind parameter to SetValue</param>
    /// <returns>TRUE on success and subKey and value are set to value</returns>
    private bool CheckAndFixRegistry(string subKey, string name, object value, RegistryValueKind kind)
    {
      bool bSuccess = true;
      // bFix set to true means the stored value already matches and nothing is written; while it
      // stays false the value is written below.
      bool bFix = false;
      try
      {
        using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
          using (RegistryKey key = hklmKey.OpenSubKey(subKey))
          {
            // A missing key or value makes this throw; the exception is caught and leads to the
            // write path. For a DWord, GetValue returns a boxed int, so value must be passed as an
            // int for Equals to succeed.
            if (key.GetValue(name).Equals(value))
            {
              // The values match, now check if the kinds match
              if (key.GetValueKind(name).Equals(kind))
              {
                bFix = true;
              }
            }
            // Check to see if this is the ExpandString value
            if (kind.Equals(Microsoft.Win32.RegistryValueKind.ExpandString) &&
              key.GetValue(name).Equals(Environment.ExpandEnvironmentVariables((string)value)))
            {
              bFix = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception checking registry subkey " + subKey + ", value " + value + ": " + ex.Message);
      }
      if (bFix)
      {
        LogMessage("Checked registry subkey " + subKey + ", value " + value);
      }
      else
      {
        try
        {
          using (RegistryKey hklmKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
          {
            // CreateSubKey opens the key writable, creating it if absent. Only a failed write
            // makes this method return false.
            using (RegistryKey key = hklmKey.CreateSubKey(subKey, true))
            {
              key.SetValue(name, value, kind);

              LogMessage("Fixed registry subkey " + subKey + ", value " + value);
            }
            
          }
        }
        catch (Exception ex)
        {
          LogMessage("Exception writing registry subkey " + subKey + ", value " + value + ": " + ex.Message);
          bSuccess = false;
        }
      }

      return bSuccess;
    }

    private void BtnDetails_Click(object sender, RoutedEventArgs e)
    {
      spDetails.Visibility = Visibility.Hidden;
      svInfo.Visibility = Visibility.Visible;
    }

    private readonly APP_VER_INFO _M2AppKeypadHelper_version = new APP_VER_INFO(1, 0, 4, 0);
    private readonly APP_VER_INFO _M2CplKeypad_version = new APP_VER_INFO(1, 0, 5, 0);
    private readonly APP_VER_INFO _M2TouchProfiles_version = new APP_VER_INFO(1, 0, 0, 28);
    private readonly APP_VER_INFO _M2AppTouchEnDis_version = new APP_VER_INFO(1, 0, 0, 4);
    private readonly APP_VER_INFO _RawHideDll_version = new APP_VER_INFO(0, 1, 0, 8);
    private readonly APP_VER_INFO _M2AppTouchSDTExe_version = new APP_VER_INFO(1, 0, 0, 2);
    private readonly APP_VER_INFO _M2DllTouchEnDisDll_version = new APP_VER_INFO(1, 0, 0, 1);
    private readonly APP_VER_INFO _M2AppDeviceInfo_version = new APP_VER_INFO(1, 0, 9, 24009);
    private readonly APP_VER_INFO _M3AppDock_version = new APP_VER_INFO(1, 0, 0, 0);
    private readonly APP_VER_INFO _M3DllInfo_version = new APP_VER_INFO(1, 0, 1, 22035);
    private string comPortNameAt = "";
    private string comPortNameDm = "";
    private string comPortNameNmea = "";
    private string comPortNameQd = "";
    /// <summary>
    /// -1 is the Win32 INVALID_HANDLE_VALUE, marking that no port is open.
    /// </summary>
    private IntPtr hComPort = (IntPtr)(-1);
    private Queue responses = new Queue();
    string cellPri = "";

    private readonly string _JS_DRIVER_MFG_START = "Juniper Systems";
    /// <summary>
    /// These are compared with CompareDriverVersions, so the date fields decide before the version
    /// numbers.
    /// </summary>
    private readonly DRIVER_VER_INFO _M3DrvBatteryHealth_VERSION = new DRIVER_VER_INFO(2022, 10, 19, 7, 54, 40, 324);
    private readonly DRIVER_VER_INFO _M3DrvKeypad_VERSION = new DRIVER_VER_INFO(2020, 2, 5, 15, 0, 25, 194);
    private readonly DRIVER_VER_INFO _M3DrvExpansion_VERSION = new DRIVER_VER_INFO(2023, 12, 11, 16, 31, 0, 693);
    private readonly DRIVER_VER_INFO _M3DrvID_VERSION = new DRIVER_VER_INFO(2022, 01, 31, 12, 31, 43, 859);

    private readonly DRIVER_VER_INFO _May2017_AVCameraStream_VERSION = new DRIVER_VER_INFO(2017, 5, 16, 40, 14393, 9876, 4679);
    private readonly DRIVER_VER_INFO _Nov2017_AVCameraStream_VERSION = new DRIVER_VER_INFO(2017, 11, 29, 40, 14393, 1, 5630);

    private readonly DRIVER_VER_INFO _May2017_ISP_VERSION = new DRIVER_VER_INFO(2017, 5, 16, 40, 14393, 9876, 4679);
    private readonly DRIVER_VER_INFO _Nov2017_ISP_VERSION = new DRIVER_VER_INFO(2017, 11, 29, 40, 14393, 1, 5630);

    private readonly DRIVER_VER_INFO _May2017_ControlLogic_VERSION = new DRIVER_VER_INFO(2017, 5, 16, 40, 14393, 9876, 4679);
    private readonly DRIVER_VER_INFO _Nov2017_ControlLogic_VERSION = new DRIVER_VER_INFO(2017, 11, 29, 40, 14393, 1, 5630);

    private readonly DRIVER_VER_INFO _May2017_FlashTps61311_VERSION = new DRIVER_VER_INFO(2017, 5, 16, 40, 14393, 9876, 4679);
    private readonly DRIVER_VER_INFO _Nov2017_FlashTps61311_VERSION = new DRIVER_VER_INFO(2017, 11, 29, 40, 14393, 1, 5630);

    private readonly DRIVER_VER_INFO _ApolloLakeDriver_VERSION = new DRIVER_VER_INFO(2016, 10, 3, 10, 1, 1, 38);
    private readonly DRIVER_VER_INFO _ISH_VERSION = new DRIVER_VER_INFO(2016, 9, 9, 3, 1, 0, 3363);
    private readonly DRIVER_VER_INFO _ISH_BUS_VERSION = new DRIVER_VER_INFO(2017, 4, 13, 3, 1, 0, 3429);
    private readonly DRIVER_VER_INFO _ISH_MINIPORT_VERSION = new DRIVER_VER_INFO(2017, 4, 13, 3, 1, 0, 3429);
    private readonly DRIVER_VER_INFO _Intel_BT_VERSION = new DRIVER_VER_INFO(2024, 2, 22, 23, 40, 0, 2);
    private readonly DRIVER_VER_INFO _Intel_WiFi_VERSION = new DRIVER_VER_INFO(2024, 3, 10, 23, 40, 0, 4);
    private readonly DRIVER_VER_INFO _BroadcomBt_VERSION = new DRIVER_VER_INFO(2017, 11, 14, 12, 0, 1, 1101);

    private readonly string _SIERRA_MFG = "Sierra Wireless Incorporated";
    private bool bCellularSuccess = true;

  }
}
