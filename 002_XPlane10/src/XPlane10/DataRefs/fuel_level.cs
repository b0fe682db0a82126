/*
 * Reports total fuel as a percentage of the aircraft's total fuel capacity, using two dataref
 * handles found at construction, and returns -200 when a read throws.
 */
namespace XPlane10.DataRefs
{
    public class fuel_level : IDataRefValue
    {
        private long ref_m_fuel_total;
        private long ref_acf_m_fuel_tot;
        public fuel_level(string name)
        : base(name)
        {
            ref_m_fuel_total = NativeMethods.XPLMFindDataRef("sim/flightmodel/weight/m_fuel_total");
            ref_acf_m_fuel_tot = NativeMethods.XPLMFindDataRef("sim/aircraft/weight/acf_m_fuel_tot");
        }

        /// <summary>
        /// Total fuel in percent of the total capacity.
        /// </summary>
        public override float GetValue()
        {
            try
            {
                float fuel = NativeMethods.XPLMGetDataf(ref_m_fuel_total);
                float fuel_tot = NativeMethods.XPLMGetDataf(ref_acf_m_fuel_tot);
                // A zero capacity gives 0 instead of a division by zero; otherwise, for example,
                // 150 of 600 gives 25.
                if (fuel_tot == 0) return 0;
                return (fuel / fuel_tot * 100);
            }
            catch
            {
                return -200;
            }
        }
    }
}
