/*
 * Reports a running maximum of engine 1's rpm. Each read compares the current rpm with the highest
 * value kept so far and returns the larger one, or -200 if the read throws.
 */
namespace XPlane10.DataRefs
{
    public class GENERAL_ENG_MAX_REACHED_RPM : IDataRefValue
    {
        private long ref_engine_speed_rpm;
        private float max_rpm = 0;
        public GENERAL_ENG_MAX_REACHED_RPM(string name)
        : base(name)
        {
            ref_engine_speed_rpm = NativeMethods.XPLMFindDataRef("sim/cockpit2/engine/indicators/engine_speed_rpm");
        }

        /// <summary>
        /// The highest engine 1 rpm seen since the plugin started.
        /// </summary>
        public override float GetValue()
        {
            try
            {
                float rpm = GetFloatArrayValue(ref_engine_speed_rpm, 0);
                // The kept maximum starts at 0, so a successful read never reports less than 0.
                if (rpm > max_rpm) max_rpm = rpm;
                return max_rpm;
            }
            catch
            {
                return -200;
            }
        }
    }
}
