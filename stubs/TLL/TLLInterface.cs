// Stand-in for the licence library and its activation server (a paid service that cannot be had
// here). It always refuses: the program is never activated, and every online or offline
// activation is turned down, so the program stays a demo.
namespace TLL
{
    public class TLLInterface
    {
        private readonly byte[] _initChunk;

        public TLLInterface(byte[] initChunk)
        {
            _initChunk = initChunk;
        }

        public bool IsActivated()
        {
            return false;
        }

        public bool ActivateOnline(string licenseKey, out string message)
        {
            message = "The licence server refused the key: it is not valid for this product.";
            return false;
        }

        public bool ActivateOffline(string licenseFilePath, out string message)
        {
            message = "The licence file was refused: it is not valid for this product.";
            return false;
        }
    }
}
