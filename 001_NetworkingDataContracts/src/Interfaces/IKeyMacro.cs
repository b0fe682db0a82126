using System.Collections.Generic;

namespace IXROREN.neXt.Interfaces.Events
{
    /// <summary>
    /// Keys pressed together for Duration ms and repeated Repeat more times, or a pause of Pause ms.
    /// </summary>
    public interface IKeyMacro
    {
        bool IsPause { get; }
        int Duration { get; set; }
        int Pause { get; set; }
        int Repeat { get; set; }
        IList<int> Keys { get; set; }
    }
}
