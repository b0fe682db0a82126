/*
 * Base for values served as custom datarefs. It holds the name, the data type (Float by default),
 * the handle set at registration and the array size. Unless overridden, it reads -1, ignores
 * writes and has no array, so size queries report ArraySize, which starts at 0.
 */
using NLog;
using XPlane10;
using XPlane10.DataRefs;

namespace XPlane10
{
    public abstract class IDataRefValue
    {
        public string Name;
        public long DataRef;
        public XPLMDataTypeID DataType;
        public int ArraySize;
        protected Logger logger = new Logger("IDataRefValue");

        public IDataRefValue(string name)
        {
            Name = name;
            logger = new Logger(GetType().Name);
            DataType = XPLMDataTypeID.Float;
        }
        public virtual float GetValue() { return -1; }
        public virtual void SetValue(float val) { }
        /// <summary>
        /// Reads one float at index pos into a one-element buffer. If X-Plane copies nothing, the
        /// buffer's initial 0 is returned.
        /// </summary>
        protected unsafe float GetFloatArrayValue(long inDataRef, int pos)
        {
            float[] arr = new float[1];
            fixed (float* d = arr)
            {
                int retlen = NativeMethods.XPLMGetDatavf(inDataRef, d, pos, 1);
            }
            return arr[0];
        }
        public virtual float[] GetArrayValue()
        {
            return null;
        }
    }
}
