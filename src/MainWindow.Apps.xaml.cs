/*
 * Brings the installed software up to the versions carried in the program's embedded resources,
 * working through the two folders dorneBexFolder and profilesFolder held elsewhere in the partial
 * MainWindow class. For most apps it calls UpdateAppIfNeeded for the executable, then for a
 * satellite resources.dll in each language subfolder, passing the app's own version constant every
 * time, and then points the app's shortcuts at it through UpdateShortcut. M2Resources.dll and
 * MxtUpdater.exe are instead checked with IsFileSigned, deleted when unsigned, and written from
 * resources. Old touchscreen profile files are then deleted and their replacements written, and
 * CheckAndUpdateM2Svc runs last. Every step's bool is ANDed into one result, so a failure makes
 * the method return false but never stops the steps after it.
 */
using System;
using System.IO;
using System.Windows;
using View = System.Windows.Controls;
using System.IO.Compression;

namespace MS3_Patch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Name: UpdateAppsAndFiles
        // Description: Updates the MS3 Software
        // Param: bRestartKeypadHelper - Out param that indicates if MS3AppKeypadHelper.exe should be restarted
        // Returns: bool - true if all files were successfully updated
        bool UpdateAppsAndFiles(ref bool bRestartKeypadHelper)
        {
            // bRetVal starts true and can only move to false. Each step is written "step &&
            // bRetVal", so the call on the left always runs first, and a false from it or from any
            // earlier step sticks. Reversing the operands to "bRetVal && step" would short-circuit
            // and skip every later update after the first failure.
            bool bRetVal = true;
            // filePath is reused by the two signature-checked files, M2Resources.dll and
            // MxtUpdater.exe; every other step builds its path inline.
            string filePath = null;

            // Update M2Resources.dll
            filePath = Path.Combine(dorneBexFolder, "M2Resources.dll");
            // M2Resources.dll is examined only when it is present; a missing file skips the
            // signature test and goes straight to the write below.
            if (File.Exists(filePath))
            {
                // A present file that IsFileSigned rejects is deleted so the write below can put
                // the embedded M2ResourcesDll bytes in its place. The delete's result is ANDed in,
                // so a file that cannot be removed already makes the method false. A file that
                // passes the check is not deleted, and the write below still runs on its path.
                if (!IsFileSigned(filePath))
                    bRetVal = DeleteIfExist(filePath) && bRetVal;
            }
            // ensure file is in this location
            bRetVal = WriteIfNotExist(filePath, Properties.Resources.M2ResourcesDll) && bRetVal;

            // Update M2AppKeypadHelper.exe
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M2AppKeypadHelper.exe", _M2AppKeypadHelper_version,
              Properties.Resources.M2AppKeypadHelperExe, out bRestartKeypadHelper) && bRetVal;
            // bRestartKeypadHelper was passed to the UpdateAppIfNeeded call just above as an out
            // argument, so that call must assign it and the value the caller sent in through ref
            // is overwritten. It is the only step that reports this flag. The shortcut goes in the
            // all-users Startup folder. UpdateShortcut's outcome is never folded into bRetVal,
            // here or at any other shortcut step, so a shortcut problem cannot turn the result
            // false. The trailing 0 is passed unchanged.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
               "M2AppKeypadHelper.lnk"), dorneBexFolder,
               "M2AppKeypadHelper.exe", 0);

            // Update M2CplKeypad.exe
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M2CplKeypad.exe", _M2CplKeypad_version,
              Properties.Resources.M2CplKeypadExe) && bRetVal;
            // resource dlls
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "de"),
               "M2CplKeypad.resources.dll", _M2CplKeypad_version,
               Properties.Resources.M2CplKeypadResDe) && bRetVal;
            // Each language subfolder's M2CplKeypad.resources.dll is compared against
            // _M2CplKeypad_version, the same constant used for the executable. Satellites and
            // executable are therefore judged by one number, and changing that constant moves all
            // of them together.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "es"),
               "M2CplKeypad.resources.dll", _M2CplKeypad_version,
               Properties.Resources.M2CplKeypadResEs) && bRetVal;
            // The fr satellite follows the same pattern: the subfolder name is joined to
            // dorneBexFolder, and the resource bytes come from the matching M2CplKeypadRes
            // property.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "fr"),
               "M2CplKeypad.resources.dll", _M2CplKeypad_version,
               Properties.Resources.M2CplKeypadResFr) && bRetVal;
            // pt is the last language updated on every run; the languages below depend on
            // bSelvatro.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "pt"),
               "M2CplKeypad.resources.dll", _M2CplKeypad_version,
               Properties.Resources.M2CplKeypadResPt) && bRetVal;
            // The ja, ko and nl resources are touched only when bSelvatro is set. Otherwise those
            // language folders are left exactly as found.
            if (bSelvatro)
            {
                // Inside this block the same file name and version constant are used; only the
                // subfolder and the resource property change per language.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ja"),
                   "M2CplKeypad.resources.dll", _M2CplKeypad_version,
                   Properties.Resources.M2CplKeypadResJa) && bRetVal;
                // The ko satellite goes to dorneBexFolder\ko with M2CplKeypadResKo.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ko"),
                   "M2CplKeypad.resources.dll", _M2CplKeypad_version,
                   Properties.Resources.M2CplKeypadResKo) && bRetVal;
                // The nl satellite is written with M2CplKeypadResNl. A false from any of these
                // three still ANDs into bRetVal just like the unconditional languages.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "nl"),
                   "M2CplKeypad.resources.dll", _M2CplKeypad_version,
                   Properties.Resources.M2CplKeypadResNl) && bRetVal;
            }
            // The Keypad shortcut in the all-users Start Menu programs folder targets
            // M2CplKeypad.exe in dorneBexFolder and passes 102 unchanged.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonPrograms), "Keypad.lnk"),
              dorneBexFolder, "M2CplKeypad.exe", 102);
            // A second Keypad.lnk on the all-users desktop uses the same target, folder and 102 as
            // the Start Menu one, so the two links are built from identical arguments.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonDesktopDirectory), "Keypad.lnk"),
              dorneBexFolder, "M2CplKeypad.exe", 102);

            // Update M2AppDeviceInfo.exe
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M2AppDeviceInfo.exe", _M2AppDeviceInfo_version,
                Properties.Resources.M2AppDeviceInfoExe) && bRetVal;
            // resource dlls
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "de"),
               "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
               Properties.Resources.M2AppDeviceInfoResDe) && bRetVal;
            // M2AppDeviceInfo satellites repeat the keypad pattern, checked against
            // _M2AppDeviceInfo_version, the executable's constant.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "es"),
               "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
               Properties.Resources.M2AppDeviceInfoResEs) && bRetVal;
            // The fr DeviceInfo satellite shares dorneBexFolder\fr with the keypad's fr satellite;
            // the two differ only by file name.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "fr"),
               "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
               Properties.Resources.M2AppDeviceInfoResFr) && bRetVal;
            // pt completes the unconditional DeviceInfo languages.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "pt"),
               "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
               Properties.Resources.M2AppDeviceInfoResPt) && bRetVal;
            // Same bSelvatro rule as for the keypad resources: ja, ko and nl are updated only when
            // it is set.
            if (bSelvatro)
            {
                // The ja DeviceInfo satellite is checked against the same _M2AppDeviceInfo_version
                // as the executable.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ja"),
                   "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
                   Properties.Resources.M2AppDeviceInfoResJa) && bRetVal;
                // The ko DeviceInfo satellite goes into the same dorneBexFolder\ko subfolder used
                // by the keypad.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ko"),
                   "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
                   Properties.Resources.M2AppDeviceInfoResKo) && bRetVal;
                // The nl DeviceInfo satellite is the last of the conditional DeviceInfo languages.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "nl"),
                   "M2AppDeviceInfo.resources.dll", _M2AppDeviceInfo_version,
                   Properties.Resources.M2AppDeviceInfoResNl) && bRetVal;
            }
            // Device Info gets only a Start Menu shortcut, with 112 passed unchanged; unlike
            // Keypad and Touchscreen Profiles, no desktop link is made for it.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonPrograms), "Device Info.lnk"),
              dorneBexFolder, "M2AppDeviceInfo.exe", 112);

            // Update Touchscreen Profiles.exe
            bRetVal = UpdateAppIfNeeded(profilesFolder,
              "Touchscreen Profiles.exe", _M2TouchProfiles_version,
              Properties.Resources.TouchscreenProfilesExe) && bRetVal;
            // RawHide.dll sits beside Touchscreen Profiles.exe in profilesFolder but has its own
            // version constant and no language satellites.
            bRetVal = UpdateAppIfNeeded(profilesFolder,
                "RawHide.dll", _RawHideDll_version,
                Properties.Resources.RawHideDll) && bRetVal;
            // resource dlls
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "de"),
               "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
               Properties.Resources.TouchscreenProfilesResDe) && bRetVal;
            // Touchscreen Profiles satellites live under profilesFolder, not dorneBexFolder, and
            // use _M2TouchProfiles_version, the executable's constant.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "es"),
               "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
               Properties.Resources.TouchscreenProfilesResEs) && bRetVal;
            // The fr Touchscreen Profiles satellite goes into profilesFolder\fr with
            // TouchscreenProfilesResFr.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "fr"),
               "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
               Properties.Resources.TouchscreenProfilesResFr) && bRetVal;
            // The pt Touchscreen Profiles satellite is the last of the unconditional languages for
            // this app.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "pt"),
               "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
               Properties.Resources.TouchscreenProfilesResPt) && bRetVal;
            // ja, ko and nl touchscreen resources follow the same bSelvatro rule as above.
            if (bSelvatro)
            {
                // The ja Touchscreen Profiles satellite uses the same file name and version
                // constant as the unconditional languages.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "ja"),
                   "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
                   Properties.Resources.TouchscreenProfilesResJa) && bRetVal;
                // The ko Touchscreen Profiles satellite goes into profilesFolder\ko.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "ko"),
                   "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
                   Properties.Resources.TouchscreenProfilesResKo) && bRetVal;
                // The nl Touchscreen Profiles satellite ends the conditional block for this app.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "nl"),
                   "Touchscreen Profiles.resources.dll", _M2TouchProfiles_version,
                   Properties.Resources.TouchscreenProfilesResNl) && bRetVal;
            }
            // The Touchscreen Profiles shortcuts point into profilesFolder, with 107 passed
            // unchanged.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonPrograms), "Touchscreen Profiles.lnk"),
              profilesFolder, "Touchscreen Profiles.exe", 107);
            // The desktop link repeats the Start Menu link's target, folder and 107.
            UpdateShortcut(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.CommonDesktopDirectory), "Touchscreen Profiles.lnk"),
              profilesFolder, "Touchscreen Profiles.exe", 107);

            // Update M2AppTouchEnDis.exe
            bRetVal = UpdateAppIfNeeded(profilesFolder,
              "M2AppTouchEnDis.exe", _M2AppTouchEnDis_version,
                Properties.Resources.M2AppTouchEnDisExe) && bRetVal;
            // resource dlls
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "de"),
               "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
               Properties.Resources.M2AppTouchEnDisResDe) && bRetVal;
            // M2AppTouchEnDis gets satellites in profilesFolder checked against
            // _M2AppTouchEnDis_version. No shortcut is created for it anywhere in this method.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "es"),
               "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
               Properties.Resources.M2AppTouchEnDisResEs) && bRetVal;
            // The fr M2AppTouchEnDis satellite uses M2AppTouchEnDisResFr.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "fr"),
               "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
               Properties.Resources.M2AppTouchEnDisResFr) && bRetVal;
            // The pt M2AppTouchEnDis satellite completes the unconditional set.
            bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "pt"),
               "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
               Properties.Resources.M2AppTouchEnDisResPt) && bRetVal;
            // ja, ko and nl resources for M2AppTouchEnDis follow the same bSelvatro rule.
            if (bSelvatro)
            {
                // The ja M2AppTouchEnDis satellite goes into profilesFolder\ja.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "ja"),
                   "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
                   Properties.Resources.M2AppTouchEnDisResJa) && bRetVal;
                // The ko M2AppTouchEnDis satellite goes into profilesFolder\ko.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "ko"),
                   "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
                   Properties.Resources.M2AppTouchEnDisResKo) && bRetVal;
                // The nl M2AppTouchEnDis satellite closes the conditional block.
                bRetVal = UpdateAppIfNeeded(Path.Combine(profilesFolder, "nl"),
                   "M2AppTouchEnDis.resources.dll", _M2AppTouchEnDis_version,
                   Properties.Resources.M2AppTouchEnDisResNl) && bRetVal;
            }

            // Update M2DllTouchEnDis.dll, M2AppTouchSDT.exe
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M2DllTouchEnDis.dll", _M2DllTouchEnDisDll_version,
                Properties.Resources.M2DllTouchEnDisDll) && bRetVal;
            // M2DllTouchEnDis.dll and M2AppTouchSDT.exe go into dorneBexFolder, not profilesFolder
            // with the other touch files. Each has its own version constant.
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M2AppTouchSDT.exe", _M2AppTouchSDTExe_version,
                Properties.Resources.M2AppTouchSDTExe) && bRetVal;

            // Update MxtUpdater.exe
            filePath = Path.Combine(profilesFolder, "MxtUpdater.exe");
            // Unlike M2Resources.dll above, this check runs without a File.Exists guard. The
            // DeleteIfExist result is discarded, so only the write on the next step decides
            // whether MxtUpdater.exe counts toward bRetVal.
            if (!IsFileSigned(filePath))
                DeleteIfExist(filePath);
            // The path is rebuilt here with the same value as filePath. The bytes come from the
            // MxtUpdaterExe resource.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder, "MxtUpdater.exe"),
                Properties.Resources.MxtUpdaterExe) && bRetVal;

            // Delete old files
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.012.xcfg")) && bRetVal;
            // Old profile files from five families, FIN, FST, GLV, STY and WET, are removed from
            // profilesFolder. Every delete runs even if an earlier one fails, and each failure
            // makes the method return false.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-03.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-04.018.xcfg")) && bRetVal;
            // The 05 series has its own numbering. For FIN-05 only .011 and .012 are deleted, and
            // the file written later is FIN-05.013.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-05.011.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-05.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-06.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-06.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FIN-06.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.017.xcfg")) && bRetVal;
            // FST-03 runs through .018 here. Its replacement written below is FST-03.019.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-03.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-04.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-04.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-04.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-04.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-04.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-05.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-05.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-05.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-05.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-05.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-06.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-06.017.xcfg")) && bRetVal;
            // FST-06 deletes .016 to .018. The new FST-06.019 is not in this list, so it is
            // untouched here.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-FST-06.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.010.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.011.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.017.xcfg")) && bRetVal;
            // GLV-03 is the longest run, from .010 to .018. The file written below is .019.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-03.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-04.018.xcfg")) && bRetVal;
            // GLV-05 deletes .010 to .014, and GLV-05.015 is written later.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-05.010.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-05.011.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-05.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-05.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-05.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-06.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-06.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-06.018.xcfg")) && bRetVal;
            // GLV-06 goes one step further than the other 06 series: .016 to .019 are deleted, and
            // the new file is GLV-06.020.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-GLV-06.019.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.011.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.017.xcfg")) && bRetVal;
            // STY-03 ends at .018, matching the FIN, FST, GLV and WET 03 series.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-03.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-04.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-04.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-04.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-04.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-04.018.xcfg")) && bRetVal;
            // STY-05 deletes only .012 and .013, and STY-05.014 is written later.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-05.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-05.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-06.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-06.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-STY-06.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.017.xcfg")) && bRetVal;
            // WET-03 deletes .012 to .018.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-03.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.017.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-04.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.012.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.013.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.014.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.015.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.017.xcfg")) && bRetVal;
            // WET-05 reaches .018 in this list, unlike the other 05 series, so its replacement is
            // WET-05.019.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-05.018.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-06.016.xcfg")) && bRetVal;
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-06.017.xcfg")) && bRetVal;
            // This is the last delete. All file removals finish before any new profile is written.
            bRetVal = DeleteIfExist(Path.Combine(profilesFolder, "M3TP-WET-06.018.xcfg")) && bRetVal;

            // Write new touchscreen profile files
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FIN-03.019.xcfg"), Properties.Resources.M3tp_Fin_03_019) && bRetVal;
            // None of the names written in this block appears in the delete list above, so no file
            // written here is touched by this method's deletions. For example, STY-05 has .012 and
            // .013 deleted and .014 written.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FIN-04.019.xcfg"), Properties.Resources.M3tp_Fin_04_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FIN-05.013.xcfg"), Properties.Resources.M3tp_Fin_05_013) && bRetVal;
            // Each 06 profile written here is numbered one past the highest 06 file deleted for
            // its family. For FIN-06, .018 was deleted and .019 is written.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FIN-06.019.xcfg"), Properties.Resources.M3tp_Fin_06_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FST-03.019.xcfg"), Properties.Resources.M3tp_Fst_03_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FST-04.019.xcfg"), Properties.Resources.M3tp_Fst_04_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FST-05.019.xcfg"), Properties.Resources.M3tp_Fst_05_019) && bRetVal;
            // FST-06.019 follows FST-06.018 in the delete list.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-FST-06.019.xcfg"), Properties.Resources.M3tp_Fst_06_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-GLV-03.019.xcfg"), Properties.Resources.M3tp_Glv_03_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-GLV-04.019.xcfg"), Properties.Resources.M3tp_Glv_04_019) && bRetVal;
            // GLV-05.015 follows GLV-05.014, the highest GLV-05 file deleted.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-GLV-05.015.xcfg"), Properties.Resources.M3tp_Glv_05_015) && bRetVal;
            // GLV-06.020 is the only new file numbered .020, matching GLV-06.019 being deleted
            // above.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-GLV-06.020.xcfg"), Properties.Resources.M3tp_Glv_06_020) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-STY-03.019.xcfg"), Properties.Resources.M3tp_Sty_03_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-STY-04.019.xcfg"), Properties.Resources.M3tp_Sty_04_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-STY-05.014.xcfg"), Properties.Resources.M3tp_Sty_05_014) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-STY-06.019.xcfg"), Properties.Resources.M3tp_Sty_06_019) && bRetVal;
            // The WET series is written for 03, 04, 05 and 06, each as .019.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-WET-03.019.xcfg"), Properties.Resources.M3tp_Wet_03_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-WET-04.019.xcfg"), Properties.Resources.M3tp_Wet_04_019) && bRetVal;
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-WET-05.019.xcfg"), Properties.Resources.M3tp_Wet_05_019) && bRetVal;
            // This is the last profile write. Each of the twenty writes ANDs its result into
            // bRetVal.
            bRetVal = WriteIfNotExist(Path.Combine(profilesFolder,
               "M3TP-WET-06.019.xcfg"), Properties.Resources.M3tp_Wet_06_019) && bRetVal;

            // Update M3AppDock.exe
            bRetVal = UpdateAppIfNeeded(dorneBexFolder,
              "M3AppDock.exe", _M3AppDock_version,
                Properties.Resources.M3AppDockExe) && bRetVal;
            // resource dlls
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "de"),
               "M3AppDock.resources.dll", _M3AppDock_version,
               Properties.Resources.M3AppDockResDe) && bRetVal;
            // M3AppDock satellites are in dorneBexFolder and checked against _M3AppDock_version,
            // the executable's constant. No shortcut is made for M3AppDock here.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "es"),
               "M3AppDock.resources.dll", _M3AppDock_version,
               Properties.Resources.M3AppDockResEs) && bRetVal;
            // The fr M3AppDock satellite uses M3AppDockResFr.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "fr"),
               "M3AppDock.resources.dll", _M3AppDock_version,
               Properties.Resources.M3AppDockResFr) && bRetVal;
            // The pt M3AppDock satellite completes the unconditional languages.
            bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "pt"),
               "M3AppDock.resources.dll", _M3AppDock_version,
               Properties.Resources.M3AppDockResPt) && bRetVal;
            // ja, ko and nl dock resources follow the same bSelvatro rule.
            if (bSelvatro)
            {
                // The ja M3AppDock satellite goes into dorneBexFolder\ja with M3AppDockResJa.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ja"),
                   "M3AppDock.resources.dll", _M3AppDock_version,
                   Properties.Resources.M3AppDockResJa) && bRetVal;
                // The ko M3AppDock satellite goes into dorneBexFolder\ko with M3AppDockResKo.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "ko"),
                   "M3AppDock.resources.dll", _M3AppDock_version,
                   Properties.Resources.M3AppDockResKo) && bRetVal;
                // The nl M3AppDock satellite goes into dorneBexFolder\nl with M3AppDockResNl.
                bRetVal = UpdateAppIfNeeded(Path.Combine(dorneBexFolder, "nl"),
                   "M3AppDock.resources.dll", _M3AppDock_version,
                   Properties.Resources.M3AppDockResNl) && bRetVal;
            }
            // CheckAndUpdateM2Svc runs only after every file step and is ANDed in the same way, so
            // it runs whether or not earlier steps failed.
            bRetVal = CheckAndUpdateM2Svc() && bRetVal;

            // The method returns true only when every ANDed step returned true. Shortcut updates
            // and the MxtUpdater delete never affect it, and the keypad helper restart flag
            // travels separately through the ref parameter.
            return bRetVal;
        }
    }
}
