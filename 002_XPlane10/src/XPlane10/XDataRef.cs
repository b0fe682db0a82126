/*
 * Mirrors one X-Plane dataref, addressed by its native id. It reads the dataref through native SDK
 * calls, caches the last value and records changes for sending. Update resolves the concrete type
 * once through UpdateDataType, which expands arrays into per-element children that share RefId. It
 * then reads the value. Scalars and array elements pass through SetValue, which on a change stores
 * the value, sets the dirty flag and stashes an event that GetUpdateEvent hands out once. Remote
 * writes are queued by PushRemoteValue and applied by RemoteSetValue, with double.MinValue meaning
 * nothing is pending. For arrays, monitoring and dirty state are derived from the children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using NLog;

namespace XPlane10
{
    /// <summary>
    /// A DataRef representation. Used by XPlane10 Plugin
    /// </summary>
    [DataContract(Name = "XDataRefModel", Namespace = "http://www.spadnext.com/Service/GamePlugin")]
    class XDataRef :  XDataRefModel
    {
        private static NLog.Logger logger = new NLog.Logger("XDataRef");
        /// <summary>
        /// Xplane internal DataRef ID
        /// </summary>
        public long RefId;

        /// <summary>
        /// Last accepted numeric value; SetValue(double) compares against it to decide whether
        /// anything changed.
        /// </summary>
        private double _Value = 0.0;
        /// <summary>
        /// Last accepted string value for Data-type datarefs; it starts empty, matching SetValue's
        /// treatment of null.
        /// </summary>
        private string _ValueStr = string.Empty;
        /// <summary>
        /// Stamped with local time whenever SetValue accepts a new value.
        /// </summary>
        public DateTime LastUpdated = DateTime.MinValue;
        /// <summary>
        /// SDK Defined Value Type 
        /// </summary>
        public XPLMDataTypeID DataType { get; set; } = XPLMDataTypeID.Unknown;
        /// <summary>
        /// ALL SDK Defined Value Type 
        /// </summary>
        public XPLMDataTypeID AllDataTypes { get; set; }

        /// <summary>
        /// The element's own flag; for an array parent it is overridden by the children's flags in
        /// the getter.
        /// </summary>
        bool isMonitored = false;
        /// <summary>
        /// If set, value change will be notified to
        /// IXROREN.neXt
        /// </summary>
        public bool IsMonitored
        {
            // For an array, the result is true when any child is monitored, whatever the parent's
            // own flag says.
            get
            {
                if (NumberOfChilds == 0)
                    return isMonitored;
                // Return True if At least one child is monitored
                return Childs.FirstOrDefault(c => c.IsMonitored) != null;
            }
            // Setting the flag on an array parent pushes the same value to every child.
            set
            {
                isMonitored = value;
                // Set all childs IsMonitored
                if(NumberOfChilds!=0)
                {
                    Childs.ForEach(c => c.IsMonitored = value);
                }
            }
        }

        /// <summary>
        /// If Set DataRef will be removed after IXROREN.neXt profile change
        /// </summary>
        public bool IsDisposable
        {
            // Because the constructor makes Parent point to the object itself, a top-level dataref
            // reads its own Disposable flag, while array children read their parent's.
            get
            {
                if (Parent != null) return Parent.Disposable;
                return Disposable;
            }
            set { Disposable = value; }
        }

        /// <summary>
        /// Cleared once a dataref resolves to an array type, since values are then tracked through
        /// the children.
        /// </summary>
        public bool CanMonitor = true;

        #region Array and Data
        /// <summary>
        /// Element offset within the native array; RemoteSetValue writes to this index.
        /// </summary>
        public int ChildIndex = 0;
        public List<XDataRef> Childs { get; set; } = new List<XDataRef>();
        public XDataRef Parent = null;
        /// <summary>
        /// Byte length of a Data-type dataref, queried once in UpdateDataType and used as the read
        /// buffer size.
        /// </summary>
        private int DataSize = 0;
        #endregion

        #region Dirty Monitoring
        /// <summary>
        /// Stored as a long so Interlocked can read and swap it atomically: 1 means dirty and 0
        /// means clean.
        /// </summary>
        long _Dirty = 0;

        public bool IsDirty
        {
            get
            {
                if(NumberOfChilds==0)
                {
                    return Interlocked.Read(ref _Dirty) == 1L;
                }
                else
                {
                    // An array parent counts as dirty if its own flag or any child's flag is set.
                    return Interlocked.Read(ref _Dirty) == 1L || Childs.FirstOrDefault(c => c.IsDirty) != null;
                }
            }
        }
        public void SetDirty()
        {
            Interlocked.Exchange(ref _Dirty, 1L);
        }

        public void ClearDirty()
        {
            // Clears only this object's flag; children keep theirs, so an array parent can still
            // report dirty afterwards.
            Interlocked.Exchange(ref _Dirty, 0L);
        }

        public NetworkEvent GetUpdateEvent()
        {
            // Atomically takes the pending event and leaves null behind, so each change is handed
            // out once and a second call returns null until the value changes again.
            return Interlocked.Exchange(ref updateEvent, null);
        }


        #endregion

        #region Change Monitoring
        /// <summary>
        /// Holds only the latest change: an event not yet taken is replaced by the next accepted
        /// value.
        /// </summary>
        NetworkEvent updateEvent = null;
        #endregion

        #region Contructors and Destructors as well as ToString()
        public XDataRef()
        {
            // Defaults to a numeric value; UpdateDataType switches Data-type datarefs to String.
            ValueType = GamePluginTypeID.Double;
            // Self-parenting is what lets IsDisposable read the object's own flag; UpdateDataType
            // sets Parent to the array owner for each child.
            Parent = this;
        }

        public XDataRef(bool disposable)
            :this()
        {
            this.Disposable = disposable;
        }


        public override string ToString()
        {
            return $"XDataRef {Name} vID {RefId} Type {ValueType} DataType {DataType} ADT {AllDataTypes} Parent {Parent?.RefId} Monitored {IsMonitored}";
        }
        #endregion

        #region Value Updates

        public bool SetValue(double value, bool force)
        {
            var diff = Math.Abs(_Value - value);

            // Without force, changes smaller than 0.001 are dropped. With a cached 1.0, a new
            // 1.0005 is ignored, while 1.002 is stored and reported.
            if (!force && (value == _Value || diff < 0.001))
                return false;

            CurrentValue = value;
            // The update event is built before the cached value and dirty flag are swapped in;
            // each step is atomic on its own, not as a group.
            Interlocked.Exchange(ref updateEvent, NetworkEvent.Create(this.Name)
                        .WithData("VALUE", value));
            Interlocked.Exchange(ref _Value, value);
            Interlocked.Exchange(ref _Dirty, 1L);
            LastUpdated = DateTime.Now;
            
            return true;
        }
        public bool SetValue(string value, bool force)
        {
            // Null is treated as an empty string, so switching between null and "" is not reported
            // as a change.
            if (value == null) value = string.Empty;

            if (!force && value == _ValueStr)
                return false;

            CurrentValue = value;
            Interlocked.Exchange(ref updateEvent, NetworkEvent.Create(this.Name)
                        .WithData("VALUE", value));
            Interlocked.Exchange(ref _ValueStr, value);
            Interlocked.Exchange(ref _Dirty, 1L);
            LastUpdated = DateTime.Now;
            return true;
        }
        #endregion


        #region Create Childs
        public void CreateChilds(int howmany)
        {
            CanMonitor = false;
        }
        #endregion
         #region UpdateDatatype and Update
        /// <summary>
        /// Counter threshold that throttles reads of Data-type datarefs in Update.
        /// </summary>
        int nextUpdate = 0;

        /// <summary>
        /// Runs only while DataType is still Unknown, so the native size queries happen at most
        /// once per successful resolution.
        /// </summary>
        public void UpdateDataType()
        {
            if (DataType == XPLMDataTypeID.Unknown)
            {
                // Narrows the combined type flags down to a single type before choosing how to
                // read the dataref.
                switch (CleanDataType(AllDataTypes))
                {
                    case XPLMDataTypeID.Int: DataType = XPLMDataTypeID.Int; break;
                    case XPLMDataTypeID.Float: DataType = XPLMDataTypeID.Float; break;
                    case XPLMDataTypeID.Double: DataType = XPLMDataTypeID.Double; break;
                    case XPLMDataTypeID.FloatArray:
                        CanMonitor = false;
                        // If the array reports zero elements, DataType stays Unknown. Update then
                        // retries the resolution on every call, while monitoring stays disabled.
                        NumberOfChilds = GetArraySize(RefId, XPLMDataTypeID.FloatArray);
                        if (NumberOfChilds > 0)
                        {
                            DataType = XPLMDataTypeID.FloatArray;
                            Childs = new List<XDataRef>();
                            for (int i = 0; i < NumberOfChilds; i++)
                            {
                                // An 8-element float array yields children named name:0 through
                                // name:7. Each shares the parent's RefId and carries ChildIndex 0
                                // to 7, so reads and writes go to one native array at different
                                // offsets.
                                var c = new XDataRef()
                                {
                                    Name = $"{Name}:{i}",
                                    RefId = RefId,
                                    Parent = this,
                                    ChildIndex = i,
                                    ReadOnly = ReadOnly,
                                    DataType = XPLMDataTypeID.FloatArray
                                };
                                Childs.Add(c);
                            }
                        }
                        break;
                    case XPLMDataTypeID.IntArray:
                        CanMonitor = false;
                        NumberOfChilds = GetArraySize(RefId, XPLMDataTypeID.IntArray);
                        if (NumberOfChilds > 0)
                        {
                            DataType = XPLMDataTypeID.IntArray;
                            Childs = new List<XDataRef>();
                            for (int i = 0; i < NumberOfChilds; i++)
                            {
                                var c = new XDataRef()
                                {
                                    Name = $"{Name}:{i}",
                                    RefId = RefId,
                                    Parent = this,
                                    ChildIndex = i,
                                    ReadOnly = ReadOnly,
                                    DataType = XPLMDataTypeID.IntArray
                                };
                                Childs.Add(c);
                            }
                        }
                        break;
                    // Byte-block datarefs are exposed as read-only strings, with the buffer size
                    // taken from the native size query.
                    case XPLMDataTypeID.Data:
                        DataSize = GetArraySize(RefId, XPLMDataTypeID.Data);
                        DataType = XPLMDataTypeID.Data;
                        this.ValueType = GamePluginTypeID.String;
                        ReadOnly = true;
                        break;
                }

            }
        }

        /// <summary>
        /// Transpose alldatatypes to Double, Int , Float , FloatArray, IntArray, Data (One/Only)
        /// </summary>
        private XPLMDataTypeID CleanDataType(XPLMDataTypeID allDataTypes)
        {
            // Picks one type in a fixed priority order: Double, Int, Float, FloatArray, IntArray,
            // Data. A dataref flagged Float|Double is therefore read as Double. The checks read
            // the AllDataTypes property.
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.Double)) return XPLMDataTypeID.Double;
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.Int)) return XPLMDataTypeID.Int;
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.Float)) return XPLMDataTypeID.Float;
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.FloatArray)) return XPLMDataTypeID.FloatArray;
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.IntArray)) return XPLMDataTypeID.IntArray;
            if (this.AllDataTypes.HasFlag(XPLMDataTypeID.Data)) return XPLMDataTypeID.Data;
            return XPLMDataTypeID.Unknown;
        }

        /// <returns> return true if anything got updated</returns>
        public bool Update(int inCounter, bool force = false)
        {

            // Type resolution happens lazily on the first Update. The second check returns false
            // while the type remains unresolved, for example for an empty array or no known flag.
            if (DataType == XPLMDataTypeID.Unknown)
            {
                // Update Datatype if needed
                UpdateDataType();
            }

            if (DataType == XPLMDataTypeID.Unknown)
                return false;

            switch (DataType)
            {
                case XPLMDataTypeID.Int:
                    // Int and Float values are widened to double, so every scalar passes through
                    // the same tolerance check in SetValue.
                    return SetValue((double)NativeMethods.XPLMGetDatai(RefId), force);
                case XPLMDataTypeID.Float:
                    return SetValue((double)NativeMethods.XPLMGetDataf(RefId), force);
                case XPLMDataTypeID.Double:
                    return SetValue(NativeMethods.XPLMGetDatad(RefId), force);
                case XPLMDataTypeID.FloatArray:
                    return GetFloatArray(force);
                case XPLMDataTypeID.IntArray:
                    return GetIntArray(force);
                case XPLMDataTypeID.Data:
                    // Data reads are throttled to one per 20 counter ticks. A read at counter 100
                    // sets the next read to 120, and calls from 101 to 119 return false. A counter
                    // of zero or below always reads.
                    if (inCounter > 0 && inCounter < this.nextUpdate)
                        return false;
                    this.nextUpdate = inCounter + 20;

                    return GetString(force);

            }
            return false;
        }

        /// <summary>
        /// Set value from array
        /// </summary>
        private unsafe bool GetFloatArray(bool force)
        {
            // One native call fills the whole buffer. The fixed block pins the array so its
            // address stays valid during that call.
            float[] temp = new float[NumberOfChilds];
            bool updated = false;
            fixed (float* p = temp)
            {
                int filled = NativeMethods.XPLMGetDatavf(RefId, p, 0, NumberOfChilds);
                // Only the elements the native call actually filled are processed, and the loop is
                // bounded by the child count. The result is true if any child's value changed.
                for (int i = 0; i < filled; i++)
                {
                    if (i < Childs.Count)
                    {
                        updated |= Childs[i].SetValue(p[i], force);
                    }
                }
            }
            return updated;
        }
        /// <summary>
        /// Set value from array
        /// </summary>
        private unsafe bool GetIntArray(bool force)
        {
            int[] temp = new int[NumberOfChilds];
            bool updated = false;
            fixed (int* p = temp)
            {
                int filled = NativeMethods.XPLMGetDatavi(RefId, p, 0, NumberOfChilds);
                for (int i = 0; i < filled; i++)
                {
                    if (i < Childs.Count)
                    {
                        updated |= Childs[i].SetValue(p[i], force);
                    }
                }
            }
            return updated;
        }
        private bool GetString(bool force)
        {
            // Reads DataSize bytes; on a short read it logs a warning but still decodes the full
            // buffer, including any unfilled zero bytes, as UTF-8.
            byte[] temp = new byte[DataSize];
            bool updated = false;
            int filled = 0;
            filled = NativeMethods.XPLMGetDatab(RefId, temp, 0, DataSize);
            if (filled != DataSize)
            {
                logger.Warn($"{this.Name} size mismatch. wanted {DataSize} got {filled}");
            }
            var nValue = System.Text.Encoding.UTF8.GetString(temp);
            updated = SetValue(nValue, force);
            return updated;
        }
        
        /// <summary>
        /// Check Array size
        /// </summary>
        private unsafe int GetArraySize(long refId, XPLMDataTypeID typeid)
        {
            // The native calls with a null buffer and zero count return the element count (or byte
            // count for Data). Any other type yields 0.
            int size = 0;
            if (typeid == XPLMDataTypeID.FloatArray)
                size = NativeMethods.XPLMGetDatavf(refId, null, 0, 0);
            if (typeid == XPLMDataTypeID.IntArray)
                size = NativeMethods.XPLMGetDatavi(refId, null, 0, 0);
            if (typeid == XPLMDataTypeID.Data)
                size = NativeMethods.XPLMGetDatab2(refId, null, 0, 0);
            return size;
        }
        #endregion
        #region SetValue
        /// <summary>
        /// double.MinValue marks that no remote write is pending, so that exact value cannot itself
        /// be queued as a write.
        /// </summary>
        double remoteNewValue = double.MinValue;

        internal void PushRemoteValue(double newValue)
        {
            // Only the latest pushed value is kept; a later push before RemoteSetValue replaces an
            // earlier one.
            remoteNewValue = newValue;
        }

        public bool NeedSetValue { get { return remoteNewValue != double.MinValue; } } 

        /// <summary>
        /// Writes the pending remote value through the native setter that matches DataType. Array
        /// children write one element at ChildIndex. Data and Unknown types write nothing, but the
        /// pending value is still cleared.
        /// </summary>
        internal void RemoteSetValue()
        {
            try
            {
                if (NeedSetValue)
                {
                    logger.Debug(() => $"RemoteSetValue {this.Name} {remoteNewValue}");

                    switch (DataType)
                    {
                        // Convert.ToInt32 and Convert.ToSingle round the double: ToInt32 rounds to
                        // the nearest integer with halves going to even, so 2.5 becomes 2 and 3.5
                        // becomes 4.
                        case XPLMDataTypeID.Int: NativeMethods.XPLMSetDatai(RefId, Convert.ToInt32(remoteNewValue)); break;
                        case XPLMDataTypeID.Float: NativeMethods.XPLMSetDataf(RefId, Convert.ToSingle(remoteNewValue)); break;
                        case XPLMDataTypeID.Double: NativeMethods.XPLMSetDatad(RefId, remoteNewValue); break;
                        case XPLMDataTypeID.FloatArray:
                            var farr = new float[] { Convert.ToSingle(remoteNewValue) };
                            NativeMethods.XPLMSetDatavf(RefId, farr, ChildIndex, 1); break;
                        case XPLMDataTypeID.IntArray:
                            var iarr = new int[] { Convert.ToInt32(remoteNewValue) };
                            NativeMethods.XPLMSetDatavi(RefId, iarr, ChildIndex, 1); break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and announced inside the simulator; a failure of the
                // announcement itself is ignored.
                logger.Error($"RemoteSetValue '{Name}' {remoteNewValue} : {ex.Message}");
                try
                {
                    NativeMethods.XPLMSpeakString("IXROREN.neXt: Error setting '"+Name+"': "+ex.Message);
                }
                catch { }
            }
            // The pending value is cleared in every case, so a failed write is not retried.
            remoteNewValue = double.MinValue;
        }
        #endregion
        #region XDataRefModel
        public string ToDataRefLine()
        {
            // Float is the fallback, so Float, Data and Unknown types are all written as float.
            string datatype = "float";
            switch (this.DataType)
            {
                case XPLMDataTypeID.Int:
                    datatype = "int";
                    break;
                case XPLMDataTypeID.Double:
                    datatype = "double";
                    break;
                case XPLMDataTypeID.FloatArray:
                    datatype = $"float[{this.NumberOfChilds}]";
                    break;
                case XPLMDataTypeID.IntArray:
                    datatype = $"int[{this.NumberOfChilds}]";
                    break;
            }

            // The flag is "y" for writable datarefs and "n" for read-only ones.
            var readonlykeyword = this.ReadOnly ? "n" : "y";

            // Produces a tab-separated line. For a writable double named x, it holds x, double, y,
            // number and the description, in that order.
            return this.Name + "\t" + datatype + "\t" + readonlykeyword + "\tnumber\t" + Description;
        }
        #endregion
    }
}
