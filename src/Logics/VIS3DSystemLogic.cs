/*
 * Minimal system logic whose init and shutdown do nothing except report success with 1.
 */
namespace DrabeRen.Framework.Logics
{
    class VIS3DSystemLogic : SystemLogic
    {
        public override int init()
        {
            return 1;
        }

        public override int shutdown() { return 1; }
    }
}
