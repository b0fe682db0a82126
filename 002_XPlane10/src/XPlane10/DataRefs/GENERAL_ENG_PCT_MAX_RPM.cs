/*
 * Reports engine 1's speed as a percentage of its redline. It reads the first element of the
 * tachometer array and the redline value, and returns -200 if a read throws.
 */
namespace XPlane10.DataRefs
{
    public class GENERAL_ENG_PCT_MAX_RPM : IDataRefValue
    {
        private long ref_ENGN_tacrad;
        private long ref_acf_RSC_redline_eng;
        public GENERAL_ENG_PCT_MAX_RPM(string name)
        : base(name)
        {
            ref_ENGN_tacrad = NativeMethods.XPLMFindDataRef("sim/flightmodel/engine/ENGN_tacrad");
            ref_acf_RSC_redline_eng = NativeMethods.XPLMFindDataRef("sim/aircraft/controls/acf_RSC_redline_eng");
        }

        /// <summary>
        /// Engine 1 speed in percent of its redline.
        /// </summary>
        public override float GetValue()
        {
            try
            {
                float speed = GetFloatArrayValue(ref_ENGN_tacrad, 0);
                float redline = NativeMethods.XPLMGetDataf(ref_acf_RSC_redline_eng);
                // A zero redline returns 0 instead of dividing by zero; otherwise, for example, a
                // speed of 200 with a redline of 250 gives 80.
                if (redline == 0) return 0;
                return (speed / redline * 100);
            }
            catch
            {
                return -200;
            }
        }
    }
}
