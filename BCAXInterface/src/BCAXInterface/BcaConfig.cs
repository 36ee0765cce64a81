/*
 * Exposes a static deinitialization entry point that simply delegates to Module1.amd.
 */
namespace BCAXInterface
{
    public class BcaConfig
    {
        public static void BcaDeinit()
        {
            Module1.amd();
        }
    }
}
