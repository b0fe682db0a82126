/*
 * A dataref value that always reads 1 and ignores writes, so anyone reading it sees the plugin as
 * available.
 */
namespace XPlane10.DataRefs
{
    // 0=plugin not available, 1=plugin available
    public class Ixroren_Has_Plugin : IDataRefValue
    {
        public Ixroren_Has_Plugin(string name)
        : base(name)
        {
        }

        public override float GetValue()
        {
            return 1;
        }
        public override void SetValue(float val)
        {
        }
    }
}
