/*
 * Exposes one shared one-byte array through a static field.
 */
namespace TorveBex.Helpers
{
    public static class TLLIntegrationHelper
    {
        /// <summary>
        /// Every caller reads and writes this same array instance.
        /// </summary>
        public static byte[] InitChunk = new byte[] { 0 };
    }
}
