using System;
using System.Windows.Forms;

namespace GDocsOpen.Base
{
    /// <summary>
    /// Reports an error that stopped the helper to the user.
    /// </summary>
    class SimpleExceptionUtil
    {
        /// <summary>
        /// Shows the exception's message in an error box, followed by its inner exception's
        /// message when there is one, since RestoreAssociation wraps the cause.
        /// </summary>
        internal static void HandleUnknownException(Exception ex)
        {
            string message = ex.Message;
            if (ex.InnerException != null)
                message += Environment.NewLine + ex.InnerException.Message;

            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
