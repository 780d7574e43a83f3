using System;
using System.Runtime.InteropServices;

namespace SyraLor
{
    // 桥接:网页的 window.TorrelorLicense.parse(code, machine) 同步解读授权码(TorrelorLicenseNative)。
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class LicenseScriptObject
    {
        // The same JSON as POST /api/license/parse; "" if reading the code fails.
        public string parse(string code, string machine)
        {
            try { return LicenseCrypto.ParseJson(code ?? "", (machine ?? "").Trim()); }
            catch { return ""; }
        }
    }
}
