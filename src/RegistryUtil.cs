/*
 * Reads and writes the Windows registry entries that tie file extensions to the GDocsOpen
 * executable. Each GDO.<ext> constant is both a ProgID name under HKEY_CLASSES_ROOT and, with
 * "GDO" removed, the extension key it serves, so "GDO.xlsx" stands for ".xlsx".
 * CreateRootKeyIfNoteExists builds a ProgID with its description, icon and open command.
 * CreateAssociation points the extension's HKCR default and Explorer's per-user UserChoice at that
 * ProgID, saving the earlier values under "GDO.backup". RestoreAssociation writes those saved
 * values back and removes the backups.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;

namespace GDocsOpen_RegistryOperations
{
    class RegistryUtil
    {
        /// <summary>
        /// The text after "GDO" must be the extension with its leading dot, because
        /// CreateAssociation and RestoreAssociation find the extension key by removing "GDO".
        /// </summary>
        internal const string DOC_KEY = "GDO.doc";
        internal const string DOCX_KEY = "GDO.docx";
        internal const string TXT_KEY = "GDO.txt";
        internal const string RTF_KEY = "GDO.rtf";
        internal const string ODT_KEY = "GDO.odt";
        internal const string SXW_KEY = "GDO.sxw";

        internal const string XLS_KEY = "GDO.xls";
        internal const string XLSX_KEY = "GDO.xlsx";
        internal const string ODS_KEY = "GDO.ods";
        internal const string CSV_KEY = "GDO.csv";
        internal const string TSV_KEY = "GDO.tsv";
        internal const string TSB_KEY = "GDO.tsb";

        internal const string PPT_KEY = "GDO.ppt";
        internal const string PPS_KEY = "GDO.pps";

        /// <summary>
        /// Derives the viewer's path from this tool's own path by swapping the file name, so both
        /// executables must sit in the same folder. For example,
        /// "...\GDocsOpen_RegistryOperations.exe" becomes "...\GDocsOpen.exe". Only the two
        /// spellings shown are replaced; any other casing returns this tool's path unchanged.
        /// </summary>
        internal static string GetApplicationName()
        {
            return Application.ExecutablePath.Replace("GDocsOpen_RegistryOperations.exe", "GDocsOpen.exe")
                .Replace("GDocsOpen_RegistryOperations.EXE", "GDocsOpen.exe");
        }

        /// <summary>
        /// Removing "GDocsOpen.exe" leaves the folder with its trailing separator, so a document
        /// key yields "...\d.ico", a spreadsheet key "...\s.ico" and a presentation key
        /// "...\p.ico".
        /// </summary>
        private static string GetIconName(string rootKey)
        {
            string appName = GetApplicationName().Replace("GDocsOpen.exe", "");

            switch (rootKey)
            {
                case DOC_KEY:
                case DOCX_KEY:
                case TXT_KEY:
                case RTF_KEY:
                case ODT_KEY:
                case SXW_KEY:
                    return appName + "d.ico";
                case XLS_KEY:
                case XLSX_KEY:
                case ODS_KEY:
                case CSV_KEY:
                case TSV_KEY:
                case TSB_KEY:
                    return appName + "s.ico";
                case PPS_KEY:
                case PPT_KEY:
                    return appName + "p.ico";
                default:
                    // Any other key falls back to the first icon resource inside the executable,
                    // written as path plus ",0".
                    return GetApplicationName() + ",0";
            }
        }

        /// <summary>
        /// The key is first opened read-only only to test whether it exists. DeleteSubKeyTree then
        /// removes it together with DefaultIcon, shell and every verb beneath it.
        /// </summary>
        internal static void DeleteKey(string rootKey)
        {
            RegistryKey reg = Registry.ClassesRoot.OpenSubKey(rootKey);
            if (reg != null)
                Registry.ClassesRoot.DeleteSubKeyTree(rootKey);
        }

        /// <summary>
        /// Builds HKCR\GDO.&lt;ext&gt; with a description, a DefaultIcon, and shell verbs whose
        /// commands pass the clicked file as %1. An existing key is left exactly as it is, even if
        /// its paths are outdated.
        /// </summary>
        internal static void CreateRootKeyIfNoteExists(string rootKey)
        {
            RegistryKey reg = Registry.ClassesRoot.OpenSubKey(rootKey);
            if (reg == null)
            {
                reg = Registry.ClassesRoot.CreateSubKey(rootKey);
                reg.SetValue("", GetFileDescriptionFromType(rootKey), RegistryValueKind.String);

                //Add icon
                RegistryKey iconKey = reg.CreateSubKey("DefaultIcon");
                iconKey.SetValue("", GetIconName(rootKey), RegistryValueKind.String);

                //Add shell/open
                RegistryKey shellKey = reg.CreateSubKey("shell");
                // The shell key's default value names "Open" as the verb run on double-click.
                shellKey.SetValue("", "Open", RegistryValueKind.String);

                RegistryKey verbKey = shellKey.CreateSubKey("Open");
                verbKey.SetValue("", "Open", RegistryValueKind.String);

                RegistryKey commandKey = verbKey.CreateSubKey("command");
                // The opener's path and %1 are quoted, so paths with spaces stay whole.
                commandKey.SetValue("", "\"" + GetApplicationName() + "\" \"%1\"", RegistryValueKind.String);

                //Add OpenWithGDO shell/open
                verbKey = shellKey.CreateSubKey("OpenWithGDO");

                // The OpenWithGDO verb gets the same command but no display text of its own.
                commandKey = verbKey.CreateSubKey("command");
                commandKey.SetValue("", "\"" + GetApplicationName() + "\" \"%1\"", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Makes the extension open with its GDO ProgID. Example: "GDO.docx" gives key ".docx" and
        /// ProgID "GDO.docx". If HKCR has no ".docx" key, nothing is changed, not even the per-user
        /// choice.
        /// </summary>
        internal static void CreateAssociation(string rootKey)
        {
            string key = rootKey.Replace("GDO", "");
            RegistryKey Reg = Registry.ClassesRoot.OpenSubKey(key, true);
            if (Reg == null)
                return;

            string currentRootKey = Reg.GetValue("") as string;
            string GDORootKey = "GDO" + key;
            // The backup is written only when the default is not already the GDO ProgID. Running
            // "+w" twice therefore does not overwrite the saved handler with GDO's own ProgID. An
            // extension with no default value gets no backup.
            if (currentRootKey != GDORootKey)
            {
                if (currentRootKey != null)
                    Reg.SetValue("GDO.backup", currentRootKey, RegistryValueKind.String);

                Reg.SetValue("", GDORootKey, RegistryValueKind.String);
            }

            // Explorer's per-user UserChoice is handled separately from HKCR. Its Progid gets the
            // same backup-then-replace treatment.
            RegistryKey fileExtKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + key, true);
            if (fileExtKey != null)
            {
                RegistryKey userChoiceKey = null;
                try
                {
                    userChoiceKey = fileExtKey.OpenSubKey("UserChoice", true);
                    if (userChoiceKey != null)
                    {
                        // If Progid is missing, ToString throws and control passes to the catch
                        // below.
                        string progId = userChoiceKey.GetValue("Progid").ToString();
                        if (progId != rootKey)
                        {
                            userChoiceKey.SetValue("GDO.backup", progId, RegistryValueKind.String);
                            userChoiceKey.SetValue("Progid", rootKey, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure after UserChoice was opened deletes the whole UserChoice subkey.
                    // If it could not be opened, the error is swallowed and nothing changes.
                    if (userChoiceKey != null)
                        fileExtKey.DeleteSubKey("UserChoice");
                }
            }
        }

        public static string _basePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GDocsOpen"), "BACKUP");
        /// <summary>
        /// Reverses CreateAssociation for both the HKCR default and UserChoice. Each place is
        /// restored only where a "GDO.backup" value exists, and that value is deleted afterwards,
        /// so a second restore does nothing.
        /// </summary>
        internal static void RestoreAssociation(string rootKey)
        {
            try
            {
                string key = rootKey.Replace("GDO", "");
                RegistryKey Reg = Registry.ClassesRoot.OpenSubKey(key, true);
                string backupRootKey;
                if (Reg != null)
                {
                    backupRootKey = Reg.GetValue("GDO.backup") as string;
                    if (backupRootKey != null)
                    {
                        Reg.SetValue("", backupRootKey, RegistryValueKind.String);
                        Reg.DeleteValue("GDO.backup");
                    }
                }

                // Each step of this chain returns null if its key is missing. The next call then
                // throws, and the catch below wraps that error.
                RegistryKey fileExtKey = Registry.CurrentUser.OpenSubKey("Software", true).OpenSubKey("Microsoft").OpenSubKey("Windows").OpenSubKey("CurrentVersion")
                    .OpenSubKey("Explorer").OpenSubKey("FileExts").OpenSubKey(key);
                if (fileExtKey != null)
                {
                    RegistryKey userChoiceKey = fileExtKey.OpenSubKey("UserChoice", true);
                    if (userChoiceKey != null)
                    {
                        backupRootKey = userChoiceKey.GetValue("GDO.backup") as string;
                        if (backupRootKey != null)
                        {
                            userChoiceKey.SetValue("Progid", backupRootKey);
                            userChoiceKey.DeleteValue("GDO.backup");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The wrapper names the ProgID that failed and keeps the original exception as its
                // inner exception.
                throw new Exception("Error restoring " + rootKey, ex);
            }
        }

        /// <summary>
        /// Supplies the text stored as the ProgID's default value. A type not listed here gets an
        /// empty string.
        /// </summary>
        private static string GetFileDescriptionFromType(string type)
        {
            switch (type)
            {
                case DOC_KEY:
                    return "GDocsOpen Document File (.doc)";
                case DOCX_KEY:
                    return "GDocsOpen Document File (.docx)";
                case TXT_KEY:
                    return "GDocsOpen Document File (.txt)";
                case RTF_KEY:
                    return "GDocsOpen Document File (.rtf)";
                case ODT_KEY:
                    return "GDocsOpen Document File (.odt)";
                case SXW_KEY:
                    return "GDocsOpen Document File (.sxw)";
                case XLS_KEY:
                    return "GDocsOpen SpreadSheet File (.xls)";
                case XLSX_KEY:
                    return "GDocsOpen SpreadSheet File (.xlsx)";
                case ODS_KEY:
                    return "GDocsOpen SpreadSheet File (.ods)";
                case CSV_KEY:
                    return "GDocsOpen SpreadSheet File (.csv)";
                case TSV_KEY:
                    return "GDocsOpen SpreadSheet File (.tsv)";
                case TSB_KEY:
                    return "GDocsOpen SpreadSheet File (.tsb)";
                case PPT_KEY:
                    return "GDocsOpen Presentation File (.ppt)";
                case PPS_KEY:
                    return "GDocsOpen Presentation File (.pps)";
            }
            return "";
        }
    }
}
