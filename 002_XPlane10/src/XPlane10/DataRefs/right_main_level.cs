/*
 * Gives the right main tank's level as a percentage. The three dataref handles it needs are looked
 * up once in the constructor, and writes are ignored.
 */
namespace XPlane10.DataRefs
{
    public class right_main_level : IDataRefValue
    {
        private long ref_m_fuel2;
        private long ref_acf_m_fuel_tot;
        private long ref_acf_tank_rat;
        public right_main_level(string name)
        : base(name)
        {
            ref_m_fuel2 = NativeMethods.XPLMFindDataRef("sim/flightmodel/weight/m_fuel2");
            ref_acf_m_fuel_tot = NativeMethods.XPLMFindDataRef("sim/aircraft/weight/acf_m_fuel_tot");
            ref_acf_tank_rat = NativeMethods.XPLMFindDataRef("sim/aircraft/overflow/acf_tank_rat");


        }

        public override float GetValue()
        {
            try
            {
                float fuel2 = NativeMethods.XPLMGetDataf(ref_m_fuel2);
                float fuel_tot = NativeMethods.XPLMGetDataf(ref_acf_m_fuel_tot);
                float fuel_rat = GetFloatArrayValue(ref_acf_tank_rat, 1);
                // Divides m_fuel2 by acf_m_fuel_tot and by entry 1 of acf_tank_rat. For example,
                // 300 / 1000 / 0.5 * 100 = 60. A zero divisor returns 0, and -200 means a native
                // call threw.
                if (fuel_tot == 0 || fuel_rat == 0) return 0;
                return (fuel2 / fuel_tot / fuel_rat * 100);
            }
            catch
            {
                return -200;
            }
        }
        public override void SetValue(float val)
        {
        }
    }
}
