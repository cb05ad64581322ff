using System;

namespace Selvano.WebServices
{
    /// <summary>
    /// Constants class for SDK integration.
    /// </summary>
    public class WasConstants
    {
        /// <summary>
        /// Use this for creating an object.
        /// </summary>
        public static readonly IntPtr CREATE_NEW_OBJECT_HANDLE = new IntPtr(-1);

        /// <summary>
        /// Use this if calling SetAttributeXxx() functions.
        /// </summary>
        public static readonly IntPtr RESULT_OBJECT_HANDLE = IntPtr.Zero;
    }
}
