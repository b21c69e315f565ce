using System;
using System.Windows.Forms;

namespace Dashboard.Services
{
    /// <summary>
    /// Message boxes owned by a temporary TopMost form, so they are never hidden behind the game or
    /// the dashboard.
    /// </summary>
    public static class DialogHelper
    {
        public static DialogResult ShowTopMost(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowTopMost(null, text, caption, buttons, icon);
        }

        public static DialogResult ShowTopMost(Form? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (owner != null && owner.InvokeRequired)
            {
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => ShowTopMost(owner, text, caption, buttons, icon)));
            }

            using (var topMostOwner = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen })
            {
                return MessageBox.Show(topMostOwner, text, caption, buttons, icon);
            }
        }
    }
}
