/*
 * Holds one RSA public key as two text-encoded constants.
 */
namespace App.Licensing
{
    internal static class RsaKeyConstants
    {
        /// <summary>
        /// The modulus and the exponent below belong to the same key and only work together as a
        /// pair.
        /// </summary>
        public const string EncodedModulus = "sTlGPxyP5dI6Vh8kmVsGdbhzLoBu_TSzK2Drcn_5cNIcKt5B6n19PRelTfNRcR760RGIh2IrZoTFiWzKS1_aQRIjhJBqhsKvbyPXdEXrUZaANfP6oRvwZGh0GPWRA4FJ7tp8009M3d4NqJsJAMezsh1r1yFRdObDTAPFcwOyk4rW3uqYttHEZpXwfieMUoXpYA39ioZj1N-qJr-ndmlbS_EEsa2CVqY82f1vWl-_MVc48W21hQst2zKGR9p7_ePXB_ob0WNarXGDNSyGksPtwX1JDBrzFtJnui8Lr7OMlRX-QcJd3Ou9ydegQ2hCowpHUDbolzOXisdL1Z0p4MjU0Q";

        public const string EncodedExponent = "AQAB";
    }
}
