/*
 * Builds X-Plane dataref and command models from four sources: Lua scripts scanned line by line
 * for create_dataref and create_command assignments, a tab-separated datarefs file, a plain
 * command list, and text-format .acf aircraft files. ScanTree and ScanLuaFile append to the public
 * DataRefs and CommandRefs lists, which nothing here clears, so repeated scans keep adding
 * entries. The static readers build and return their own lists instead. BaseDirectory is used only
 * by ReadAircraftAcf, to make file names relative. Errors are logged and swallowed, so callers get
 * empty lists, null or partial results rather than exceptions.
 */
namespace XPlane
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.SystemExtensions;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using IXROREN.neXt.Data.CSV;
    using NetworkingDataContracts.GamePlugin;
    using NLog;

    internal class DatarefScanner
    {
        public DatarefScanner(string baseDir)
        {
            // Ends in a separator, so the file names that ReadAircraftAcf makes relative to it
            // start without one. Lowercased because ReadAircraftAcf strips it from a lowercased
            // file name, which makes that match case-insensitive.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            BaseDirectory = baseDir.ToLowerInvariant();
        }

        public string BaseDirectory { get; set; }

        public List<NetworkingDataContracts.GamePlugin.XDataRefModel> DataRefs = new List<NetworkingDataContracts.GamePlugin.XDataRefModel>();

        public List<NetworkingDataContracts.GamePlugin.XCommandRefModel> CommandRefs = new List<NetworkingDataContracts.GamePlugin.XCommandRefModel>();


        /// <summary>
        /// Collects every *.lua file below path, searching depth-first, and scans each one.
        /// Directories that cannot be listed are skipped silently by GetDirectoryFiles. Each file
        /// has its own try block, so one unreadable file does not stop the others.
        /// </summary>
        public void ScanTree(string path)
        {
            var allLuaFiles = GetDirectoryFiles(path,  "*.lua", SearchOption.AllDirectories);
            allLuaFiles.ForEach((f) => ScanLuaFile(f));
        }

        public void ScanLuaFile(string filename)
        {
            try
            {
                // The whole file is read up front because FindConstant needs every line to resolve
                // an array size given by a named constant, even when that constant is declared
                // after its use.
                var lines = System.IO.File.ReadAllLines(filename);
                logger.Info("Reading " + filename);
                foreach (var ocline in lines)
                {
                    // Removing all spaces and tabs lets "x = create_dataref (" match the search
                    // text. It also strips spaces from names and strings, and the dataref branch
                    // keeps using this stripped text.
                    string l = ocline.Replace(" ", "").Replace("\t", "");
                    int i = l.IndexOf("=create_dataref");
                    // i > 0 requires a variable name before the "=", so a line that starts with
                    // "=create_dataref" is ignored.
                    if (i > 0)
                    {
                        // Cuts at the first "--", even one inside a quoted string.
                        if (l.Contains("--"))
                        {
                            l = l.Substring(0, l.IndexOf("--"));
                        }

                        // open is 0 when there is no '('. close uses the last ')', so a nested
                        // tostring(...) call stays inside p.
                        int open = l.IndexOf('(') + 1;
                        int close = l.LastIndexOf(')');
                        if (open == 0 || close == -1)
                        {
                            continue;
                        }
                        string p = l.Substring(open, close - open);

                        // Example: local x = create_dataref("my/ref", "number", "w") gives
                        // ["my/ref", "number", "w"] once the quotes are removed. Three arguments
                        // make the dataref writable, and exactly two make it read-only.
                        var attribs = p.Split(',').ToList();
                        for (int k = 0; k < attribs.Count; k++)
                        {
                            attribs[k] = attribs[k].Replace("\"", "");
                        }
                        // A call with fewer than two arguments has no type, so its raw argument
                        // text is logged and the line is skipped.
                        if (attribs.Count < 2)
                        {
                            logger.Warn(p);
                            continue;
                        }
                        // create_dataref
                        var xdr = new NetworkingDataContracts.GamePlugin.XDataRefModel()
                        {
                            Name = attribs[0],
                            ReadOnly = attribs.Count == 2,
                            DefaultUnit = "NUMBER",
                            Disposable = true
                        };
                        // Only the exact type "number" is a scalar. Any other type must carry a
                        // bracketed size, or the line is dropped at the continue below.
                        if (attribs[1] != "number")
                        {
                            var dim_index = attribs[1].IndexOf("[");
                            if (dim_index > 0)
                            {
                                int array_length = 0;
                                // The length takes the closing ']' to be the last character. For
                                // "array[8]", dim_index is 5 and Substring(6, 8-5-2) gives "8", so
                                // NumberOfChilds becomes 8.
                                if (int.TryParse(attribs[1].Substring(dim_index+1, attribs[1].Length - dim_index - 2), out array_length)) xdr.NumberOfChilds = array_length;
                                else
                                {
                                    string cdim = attribs[1].Substring(dim_index + 1, attribs[1].Length - dim_index - 2);
                                    // Handles a size built from a constant. After quote removal,
                                    // "array[..tostring(N)..]" gives cdim "..tostring(N)..", and
                                    // the text between '(' and the first ')' is "N", which
                                    // FindConstant looks up.
                                    if (cdim.Contains("..tostring("))
                                    {
                                        int open2 = cdim.IndexOf('(') + 1;
                                        int close2 = cdim.IndexOf(')');
                                        int intVal = FindConstant(lines, cdim.Substring(open2, close2 - open2));
                                        // FindConstant returns -1 when the name is not found. A
                                        // zero size is rejected as well, and the dataref is
                                        // skipped.
                                        if (intVal > 0)
                                        {
                                            xdr.NumberOfChilds = intVal;
                                        }
                                        else
                                        {
                                            logger.Warn(attribs[1]);
                                            logger.Warn(cdim);
                                            logger.Warn(cdim.Substring(open2, close2 - open2));
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        logger.Warn(attribs[1]);
                                        logger.Warn(l);
                                        logger.Warn(attribs[1].Substring(dim_index + 1, attribs[1].Length - dim_index - 2));
                                        continue;

                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }

                        }


                        DataRefs.Add(xdr);

                    }

                    // Tested on l, which the dataref branch may already have cut at "--". The
                    // command branch then goes back to the original line so the description keeps
                    // its inner spaces, and trims each argument instead.
                    if (l.IndexOf("=create_command") != -1)
                    {
                        l = ocline;
                        if (ocline.Contains("--"))
                        {
                            l = ocline.Substring(0, ocline.IndexOf("--"));
                        }

                        int open = l.IndexOf('(') + 1;
                        int close = l.LastIndexOf(')');
                        if (open == 0 || close == -1)
                        {
                            continue;
                        }
                        // The text is split on every comma, and only attribs[1] becomes the
                        // description. That is the text between the first and second commas.
                        string p = l.Substring(open, close - open);

                        var attribs = p.Split(',').ToList();
                        for (int k = 0; k < attribs.Count; k++)
                        {
                            attribs[k] = attribs[k].Replace("\"", "").Trim();
                        }
                        if (attribs.Count < 2)
                        {
                            logger.Warn(p);
                            continue;
                        }
                        // create_command
                        var xcr = new NetworkingDataContracts.GamePlugin.XCommandRefModel()
                        {
                            CommandName = attribs[0],
                            CommandDescription = attribs[1],
                            Disposable = true
                        };
                        CommandRefs.Add(xcr);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the scan of this file, including a failed int.Parse in
                // FindConstant. Entries added before it stay in the lists.
                logger.Error(e.Message);
            }
        

        }

        /// <summary>
        /// Drops "local " and all spaces, then returns the integer after the first line that starts
        /// with "v=". For example, "local N = 8" gives 8. A value that is not a plain integer, such
        /// as "N=8--note", makes int.Parse throw, and the exception reaches the catch in
        /// ScanLuaFile.
        /// </summary>
        private int FindConstant(string[] lines, string v)
        {
            foreach (var line in lines)
            {
                string cline = line.Replace("local ", "").Replace(" ", "");
                if (cline.StartsWith(v + "="))
                {
                    return int.Parse(cline.Substring(v.Length+1));
                }

            }
            return -1;
        }

        /// <summary>
        /// Reads a tab-separated dataref list whose columns follow the COL_ constants: name, type,
        /// writable flag, unit, description. A missing file gives an empty list. Any exception also
        /// gives an empty list and discards the rows already read.
        /// </summary>
        public static List<NetworkingDataContracts.GamePlugin.XDataRefModel> ReadDatarefsFile(string filename, bool logging=false, bool allowBig=false, bool disposable=true)
        {
            try
            {
                List<NetworkingDataContracts.GamePlugin.XDataRefModel> datarefs = new List<NetworkingDataContracts.GamePlugin.XDataRefModel>();
                if (!System.IO.File.Exists(filename))
                {
                    logger.Warn($"Dataref-file '{filename}' not found.");
                    return new List<NetworkingDataContracts.GamePlugin.XDataRefModel>();
                }

                using (var sr = new System.IO.StreamReader(filename))
                {
                    logger.Info("Loading " + filename);
                    // The first two lines are always skipped as a header, whatever they contain.
                    sr.ReadLine();
                    sr.ReadLine();

                    using (var cr = new CsvFileReader(sr, EmptyLineBehavior.NoColumns))
                    { 
                        cr.Delimiter = '\t';
                        var csvRow = new List<string>();
                        while (cr.ReadRow(csvRow,true))
                        {
                            while (csvRow.Count < 5) csvRow.Add("");
                            // Analyze row
                            string refType = csvRow[COL_REFTYPE];
                            // Short rows were padded with empty strings up to five columns, so
                            // these indexes cannot go out of range.
                            string unit = csvRow[COL_REFUNIT];
                            string refName = csvRow[COL_REFNAME];
                            string rw = csvRow[COL_REFWRITE].ToLowerInvariant();
                            string desc = csvRow[COL_REFDESC].Trim();


                            if (string.IsNullOrEmpty(refName)) continue;
                            if (logging) logger.Info($"DRLINE {cr.LineNumber}: Type {refType} Unit {unit} Write {rw} DataRef {refName} Usage {desc}");
                            // A type with more than one '[' is rejected. For a single index, the
                            // code again takes ']' to be the last character: "float[8]" gives open
                            // 5 and Substring(6, 1), which is "8".
                            int arrayDepth = refType.CountOf('[');
                            int arrsize = 0;
                            if (arrayDepth > 1)
                            {
                                logger.Warn("Dataref " + refName + ": Unsupported (more than one array index)");
                                continue;
                            }
                            else if (arrayDepth == 1)
                            {
                                int open = refType.IndexOf('[');
                                if (!int.TryParse(refType.Substring(open + 1, refType.Length - open - 2), out arrsize))
                                {
                                    logger.Warn("Type " + refType + " unparsable");
                                    continue;
                                }
                            }

                            // Only "n" in the writable column, compared in lower case, makes the
                            // dataref read-only. An empty or any other value counts as writable.
                            // The unit column is read but not stored, and DefaultUnit is always
                            // "NUMBER".
                            var r = new XDataRefModel()
                            {
                                Name = refName,
                                ReadOnly = (rw == "n"),
                                DefaultUnit = "NUMBER",
                                NumberOfChilds = arrsize,
                                Disposable = disposable
                            };
                            if (!string.IsNullOrEmpty(desc)) r.Description = desc;

                            // Unless allowBig is set, arrays with more than 20 children are logged
                            // and dropped. A size of exactly 20 is kept.
                            if (!allowBig && r.NumberOfChilds > 20)
                            {
                                logger.Warn($"Dataref ignored {refName}  {r.DefaultUnit } {rw} Childs: {r.NumberOfChilds} : Too many Childs!");
                            }
                            else
                            {
                                if (logging)
                                    logger.Info($"AddDataRef {refName} {r.DefaultUnit} {rw} Childs: {r.NumberOfChilds}");
                                datarefs.Add(r);
                            }
                        }
                    }
                }
                return datarefs;
            }
            catch (Exception e)
            {
                logger.Error("LoaddataRefs " + filename + " : " + e.Message);
                return new List<NetworkingDataContracts.GamePlugin.XDataRefModel>();
            }
        }

        /// <summary>
        /// One command per non-empty line. The name runs up to the first space or tab, and the rest
        /// of the line, trimmed, is the description. A missing file returns null, unlike
        /// ReadDatarefsFile. On an exception, the commands parsed so far are returned.
        /// </summary>
        public static List<NetworkingDataContracts.GamePlugin.XCommandRefModel> ReadCommandsFile(string filename, bool disposable=true)
        {
            List<NetworkingDataContracts.GamePlugin.XCommandRefModel> myCommands = new List<NetworkingDataContracts.GamePlugin.XCommandRefModel>();
            try
            {
                if (!System.IO.File.Exists(filename)) return null;
                var lines = System.IO.File.ReadAllLines(filename).ToList();

                lines.ForEach((l) =>
                {
                    if (!string.IsNullOrEmpty(l))
                    {
                        string cl = l.Replace('\t', ' ');
                        int i = cl.IndexOf(' ');
                        // With no separator, or a separator at position 0, the whole untrimmed
                        // line becomes the name and the description stays empty.
                        string cmd = l;
                        string desc = string.Empty;
                        if (i > 0)
                        {
                            cmd = cl.Substring(0, i).Trim();
                            desc = cl.Substring(i).Trim();
                        }
                        logger.Info("AddCommandRef " + cmd);
                        myCommands.Add(new NetworkingDataContracts.GamePlugin.XCommandRefModel() { CommandName = cmd, CommandDescription = desc, Disposable = disposable });
                    }
                });
            }
            catch (Exception e)
            {
                logger.Error("LoadCommandRefs " + filename + " : " + e.Message);
            }
            return myCommands;
        }


        /// <summary>
        /// Builds an aircraft entry from a text .acf file. The first line must be "I" and the third
        /// "ACF"; otherwise, or on any exception, null is returned. Properties are found by their
        /// full "P acf/_key " prefix.
        /// </summary>
        public XAircraftEntry ReadAircraftAcf(string filename)
        {
            var acfLogger = NLog.LogManager.GetLogger("AcfReader");
            try
            {
                acfLogger.Info("reading " + filename);
                var lines = System.IO.File.ReadAllLines(filename).ToList();
                if (lines.Count < 3)
                {
                    acfLogger.Warn("No ACF");
                    return null;
                }
                if (lines[0].Trim() != "I" || lines[2].Trim() != "ACF")
                {
                    acfLogger.Warn("No text-ACF");
                    return null;
                }

                XAircraftEntry entry = new XAircraftEntry()
                {
                    Simulation = XSimulationType.XPLANE
                };
                entry.Manufacturer = FindAcfProperty(lines, "P acf/_manufacturer ");
                entry.CreatedBy = FindAcfProperty(lines, "P acf/_studio ");
                entry.Name = FindAcfProperty(lines, "P acf/_name ");
                // Lowercasing first makes the match with the lowercased BaseDirectory
                // case-insensitive. For example, base "c:\xp\" with "C:\XP\Aircraft\a.acf" gives
                // "aircraft\a.acf". Replace removes every occurrence of the base, not only a
                // leading one.
                entry.Filename = filename.ToLowerInvariant().Replace(BaseDirectory, "");
                // Unlike the relative Filename, this keeps the original case and the full
                // directory of the file.
                entry.BaseDirectory = System.IO.Path.GetDirectoryName(filename);
                entry.AircraftType = FindAcfProperty(lines, "P acf/_ICAO ");

                // Name falls back to the _descrip property and then to the relative file name, so
                // it is never left empty.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    entry.Name = FindAcfProperty(lines, "P acf/_descrip ");
                }
                if (string.IsNullOrEmpty(entry.Name))
                {
                    entry.Name = entry.Filename ;
                }
                if (string.IsNullOrEmpty(entry.CreatedBy))
                {
                    entry.CreatedBy = FindAcfProperty(lines, "P acf/_author ");
                }
                // The first flag that matches wins, in this order. HasAcfProperty compares whole
                // lines exactly, so trailing whitespace or any value other than 1 falls through to
                // "Other".
                if (HasAcfProperty(lines, "P acf/_is_airliner 1"))
                {
                    entry.AircraftTypeRole = "Airliner";
                }
                else if (HasAcfProperty(lines, "P acf/_is_general_aviation 1"))
                {
                    entry.AircraftTypeRole = "General Aviation";
                }
                else if (HasAcfProperty(lines, "P acf/_is_seaplane 1"))
                {
                    entry.AircraftTypeRole = "Seaplane";
                }
                else if (HasAcfProperty(lines, "P acf/_is_military 1"))
                {
                    entry.AircraftTypeRole = "Military";
                }
                else if (HasAcfProperty(lines, "P acf/_is_helicopter 1"))
                {
                    entry.AircraftTypeRole = "Helicopter";
                }
                else
                {
                    entry.AircraftTypeRole = "Other";
                }
                entry.MD5 = filename.GetFileMD5();

                entry.DatarefCategory = entry.Name;
                
                
                acfLogger.Info(entry.ToString());

                return entry;
            }
            catch(Exception e)
            {
                acfLogger.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the untrimmed rest of the first line that starts with v, or an empty string when
        /// there is none. The fallbacks above test for that empty string.
        /// </summary>
        private static string FindAcfProperty(List<string> data, string v)
        {
            var line = data.FirstOrDefault(x => x.StartsWith(v));
            if (line != null)
            {
                return line.Substring(v.Length);
            }
            return string.Empty;
        }
        private static bool HasAcfProperty(List<string> data, string v)
        {
            var line = data.FirstOrDefault(x => x ==v);
            return (line != null);
        }

        #region Tools

        /// <summary>
        /// Splits a pattern list on ';'. For example, "*.lua;*.txt" becomes two patterns, and empty
        /// pieces are dropped.
        /// </summary>
        public static List<string> GetDirectoryFiles(string rootPath, string patternMatch, SearchOption searchOption)
        {
            var splitted = patternMatch.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var findPatterns = new List<string>(splitted);

            return GetDirectoryFiles(rootPath, findPatterns, searchOption);
        }

        /// <summary>
        /// Recurses depth-first, so files from subdirectories come before the files of rootPath
        /// itself. A directory that cannot be listed is skipped silently. A failing pattern also
        /// stops the remaining patterns for that directory.
        /// </summary>
        public static List<string> GetDirectoryFiles(string rootPath, List<string> patternMatch, SearchOption searchOption)
        {
            var foundFiles = new List<string>();

            if (searchOption == SearchOption.AllDirectories)
            {
                try
                {
                    var subDirs = System.IO.Directory.EnumerateDirectories(rootPath);
                    foreach (var dir in subDirs)
                    {
                        foundFiles.AddRange(GetDirectoryFiles(dir, patternMatch, searchOption)); // Add files in subdirectories recursively to the list
                    }
                }
                catch
                {
                }
            }
            try
            {
                foreach (var pattern in patternMatch)
                {
                    var foundFilesSlice = System.IO.Directory.EnumerateFiles(rootPath, pattern);
                    foreach (var file in foundFilesSlice) 
                    { 
                        foundFiles.Add(file); 
                    };

                }
            }
            catch
            {
            }

            return foundFiles; // Returns the complete file list
        }


        #endregion Tools

        /// <summary>
        /// Column indexes into the padded rows read by ReadDatarefsFile.
        /// </summary>
        static int COL_REFNAME = 0;
        static int COL_REFTYPE = 1;
        static int COL_REFWRITE = 2;
        static int COL_REFUNIT = 3;
        static int COL_REFDESC = 4;

        private static NLog.Logger logger = NLog.LogManager.GetLogger("DatarefScanner");
    }
}
