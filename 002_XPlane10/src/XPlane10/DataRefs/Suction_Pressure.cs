/*
 * Reports the simulator's vacuum dataref unchanged and returns -200 when the read throws.
 */
namespace XPlane10.DataRefs
{
    public class Suction_Pressure : IDataRefValue
    {
        private long ref_vacuum;
        public Suction_Pressure(string name)
        : base(name)
        {
            // The handle is found once here and reused on every read.
            ref_vacuum = NativeMethods.XPLMFindDataRef("sim/cockpit/misc/vacuum");
        }

        /// <summary>
        /// The suction (vacuum) pressure.
        /// </summary>
        public override float GetValue()
        {
            try
            {
                return NativeMethods.XPLMGetDataf(ref_vacuum);
            }
            catch
            {
                return -200;
            }
        }
    }
}
