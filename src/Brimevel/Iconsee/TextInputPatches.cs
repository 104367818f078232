using System;

namespace Brimevel.Iconsee
{
    internal static class TextInputPatches
    {
        /// <summary>
        /// Typed as object, so this binds regardless of the receiver's declared type.
        /// </summary>
        public static void SignRequestPostfix(object __0)
        {
            try { SignTweaks.OnRequestText(__0); }
            catch (Exception e) { Plugin.ReportOnce("SignRequest", e); }
        }
    }
}
