/*
 * Holds a version string and two dictionaries of data refs and commands whose keys ignore case, so
 * "Abc" and "ABC" match.
 */
using System;
using System.Collections.Generic;

namespace NetworkingDataContracts.GamePlugin
{
    public class XDataModel
    {
        public string Version { get; set; }
        public Dictionary<string, XDataRefModel> m_Datas = new Dictionary<string, XDataRefModel>(StringComparer.InvariantCultureIgnoreCase);
        public Dictionary<string, XCommandRefModel> m_Commands = new Dictionary<string, XCommandRefModel>(StringComparer.InvariantCultureIgnoreCase);
    }
}
