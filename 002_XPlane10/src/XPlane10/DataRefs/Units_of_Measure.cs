/*
 * A dataref value that always reads 0 and discards any value written to it.
 */
namespace XPlane10.DataRefs
{
    public class Units_of_Measure : IDataRefValue
    {
        public Units_of_Measure(string name)
        : base(name)
        {
        }

        public override float GetValue()
        {
            return 0;
        }
        public override void SetValue(float val)
        {
        }
    }
}
