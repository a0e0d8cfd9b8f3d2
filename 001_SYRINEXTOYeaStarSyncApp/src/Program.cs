/*
 * Exits 0 when the licence dialog, given the first argument if any, returns true, and 1 otherwise.
 */
using System;

namespace SYRINEX_TO_YeaStar_Sync_App
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            return FormLicenseDialog.Prompt(null, args.Length > 0 ? args[0] : null) ? 0 : 1;
        }
    }
}
