/*
 * Registers the GDO.* file types under HKEY_CLASSES_ROOT, then points extensions at them or
 * restores their earlier handlers according to the command-line switches. Main first deletes all
 * fourteen GDO.* ProgID keys and then recreates them, so every run rewrites their icon and open
 * command from the current executable location. Each argument is then handled in the order given.
 * A switch calls RegistryUtil.CreateAssociation or RestoreAssociation for the document,
 * spreadsheet or presentation group.
 */
using System;
using System.Windows.Forms;

using GDocsOpen.Base;

namespace GDocsOpen_RegistryOperations
{
    class Program
    {
        static void Main(string[] args)
        {
            #region Files
            // Deleting comes first because CreateRootKeyIfNoteExists leaves an existing key
            // untouched. Without it, a key written from an older install location would keep its
            // old command and icon paths.
            RegistryUtil.DeleteKey(RegistryUtil.DOCX_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.DOC_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.TXT_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.RTF_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.ODT_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.SXW_KEY);
            #endregion

            #region Spreadsheets
            RegistryUtil.DeleteKey(RegistryUtil.XLS_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.XLSX_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.ODS_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.CSV_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.TSV_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.TSB_KEY);
            #endregion

            #region Presentations
            RegistryUtil.DeleteKey(RegistryUtil.PPS_KEY);
            RegistryUtil.DeleteKey(RegistryUtil.PPT_KEY);
            #endregion

            #region Files
            // Each key is absent at this point, so each call builds the full ProgID structure. The
            // associations made below name these keys and rely on them existing.
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.DOCX_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.DOC_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.TXT_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.RTF_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.ODT_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.SXW_KEY);
            #endregion

            #region Spreadsheets
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.XLS_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.XLSX_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.ODS_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.CSV_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.TSV_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.TSB_KEY);
            #endregion

            #region Presentations
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.PPS_KEY);
            RegistryUtil.CreateRootKeyIfNoteExists(RegistryUtil.PPT_KEY);
            #endregion

            // Only the switch handling is inside the try, so a registry failure while deleting or
            // creating the keys above is not caught here.
            try
            {
                // With no arguments the run only refreshes the ProgID keys and changes no
                // association.
                if (args.Length > 0)
                {
                    foreach (string arg in args)
                    {
                        // Trimming and lowercasing let " +W " match "+w". Any other text matches
                        // no case and is skipped. Repeated or opposing switches all run in order,
                        // so "+w -w" associates and then restores the document types.
                        switch (arg.Trim().ToLowerInvariant())
                        {
                            #region Words
                            // The "+" and "-" switches of each group cover the same extensions, so
                            // anything a "+" switch backs up, its "-" partner can put back.
                            case "+w":
                                RegistryUtil.CreateAssociation(RegistryUtil.DOC_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.DOCX_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.TXT_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.RTF_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.ODT_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.SXW_KEY);

                                break;
                            // These calls run one after another, so an exception from one restore
                            // skips the rest of the group and every later argument.
                            case "-w":
                                RegistryUtil.RestoreAssociation(RegistryUtil.DOC_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.DOCX_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.TXT_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.RTF_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.ODT_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.SXW_KEY);
                                break;
                            #endregion

                            #region Spreadsheets
                            // Spreadsheet group: the six extensions from .xls to .tsb, handled the
                            // same way as the document group.
                            case "+e":
                                RegistryUtil.CreateAssociation(RegistryUtil.XLS_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.XLSX_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.ODS_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.CSV_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.TSV_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.TSB_KEY);

                                break;
                            case "-e":
                                RegistryUtil.RestoreAssociation(RegistryUtil.XLS_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.XLSX_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.ODS_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.CSV_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.TSV_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.TSB_KEY);
                                break;
                            #endregion

                            #region Presentations
                            // Presentation group, covering only .ppt and .pps.
                            case "+p":
                                RegistryUtil.CreateAssociation(RegistryUtil.PPT_KEY);
                                RegistryUtil.CreateAssociation(RegistryUtil.PPS_KEY);

                                break;
                            case "-p":
                                RegistryUtil.RestoreAssociation(RegistryUtil.PPT_KEY);
                                RegistryUtil.RestoreAssociation(RegistryUtil.PPS_KEY);
                                break;
                                #endregion
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any association call land here, including the "Error restoring"
                // wrappers thrown by RestoreAssociation.
                SimpleExceptionUtil.HandleUnknownException(ex);
            }
        }
    }
}
