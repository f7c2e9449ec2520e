/*
 * Each of the five buttons sets Result to its action and closes the window; closing it any other
 * way leaves Result at its Cancel default.
 */
using System.Windows;

namespace LandaLia
{
    public partial class SessionDialog : Window
    {
        public enum SessionAction { Lock, Logout, Reboot, Shutdown, Cancel }
        /// <summary>
        /// Meaningful only once the window has closed, for example after ShowDialog returns.
        /// </summary>
        public SessionAction Result { get; private set; } = SessionAction.Cancel;

        public SessionDialog()
        {
            InitializeComponent();
            BtnLock.Click    += (s, e) => { Result = SessionAction.Lock;    Close(); };
            BtnLogout.Click  += (s, e) => { Result = SessionAction.Logout;  Close(); };
            BtnCancel.Click  += (s, e) => { Result = SessionAction.Cancel;  Close(); };
            BtnReboot.Click  += (s, e) => { Result = SessionAction.Reboot;  Close(); };
            BtnShutdown.Click+= (s, e) => { Result = SessionAction.Shutdown; Close(); };
        }
    }
}
