/*
 * Encrypts an existing PDF file in place with PdfSharp, using the level and passwords held in this
 * class's static fields. The fields must be set before EncryptPDFDocument is called. With level 0
 * the method returns before logging or opening the file. Otherwise the document is reopened for
 * modification and saved back under the same name.
 */
using System;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DraroVik
{
    internal static class PdfEncrypt
    {
        #region Members

        // Filled by PreviewControl.ParseXml from the hex PrintFlags (level;master;user)
        internal static int EncryptLevel = 0;
        internal static string MasterPassword = string.Empty;
        internal static string UserPassword = string.Empty;

        #endregion Members

        #region Methods

        /// <summary>
        /// Encrypts the PDF file in place: level 0 leaves it as it is, level 1 uses 40-bit keys, level 2 128-bit keys
        /// </summary>
        internal static void EncryptPDFDocument(string FileName)
        {
            try
            {
                if (EncryptLevel == 0) return;

                Helper.WriteLogMessage("DraroVik.PdfEncrypt.EncryptPDFDocument");
                // Opening in Modify mode and saving to the same path overwrites the original file.
                // Any level other than 0 or 1 (for example 3) takes the 128-bit branch.
                using (PdfDocument document = PdfReader.Open(FileName, PdfDocumentOpenMode.Modify))
                {
                    document.SecuritySettings.OwnerPassword = MasterPassword;
                    document.SecuritySettings.UserPassword = UserPassword;
                    if (EncryptLevel == 1)
                    {
                        document.SecurityHandler.SetEncryptionToV1();
                    }
                    else
                    {
                        document.SecurityHandler.SetEncryptionToV2With128Bits();
                    }
                    // If opening or saving fails, the catch below rethrows, so the caller sees the
                    // exception unchanged and no success message is logged.
                    document.Save(FileName);
                }
                Helper.WriteLogMessage("Encrypted PDF file: " + FileName);
            }
            catch (Exception) { throw; }
        }

        #endregion Methods
    }
}
