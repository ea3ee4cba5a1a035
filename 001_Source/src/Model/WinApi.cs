using System.Runtime.InteropServices;

namespace Melmevo.LabSat.Model
{
#if !NO_HRP_TIMER

    class WinApi
    {
        #region PInvoke declarations
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        #endregion
    }
    
#endif
}
