/*
 * Declares an IDispatch-based COM event interface with a single member, NewWindow3 at dispatch id
 * 273, whose cancel flag is passed by reference.
 */
using System.Runtime.InteropServices;

namespace TalroLio.ThreeClientLauncher
{
    [ComImport]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface DWebBrowserEvents2
    {
        [DispId(273)]
        void NewWindow3(ref object ppDisp, ref bool cancel, uint flags, string contextUrl, string url);
    }
}
