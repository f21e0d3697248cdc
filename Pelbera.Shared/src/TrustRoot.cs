/*
 * Embeds a base64 public key and exposes it decoded to raw bytes.
 */
using System;

namespace Pelbera.Shared
{
    public static class TrustRoot
    {
        /// <summary>
        /// Each read decodes afresh and returns a new array.
        /// </summary>
        public static byte[] PublicKey =>
            Convert.FromBase64String(PublicKeyBase64);

        public const string PublicKeyBase64 = "OkYke/yHD4dmkE6mHZB0h+3BVpMe7JuptXfUiO1xTGY=";
    }
}
