using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace BmcKit
{
    /// <summary>
    /// Reads the Packet Monitor provider's packet events in real time through its own ETW session,
    /// so frames show while pktmon is still writing the ETL record. Any failure of the session is
    /// kept in Failure instead of thrown; the caller then falls back to snapshots of the record.
    /// </summary>
    public class LiveCapture : IDisposable
    {
        // Microsoft-Windows-PktMon. Event 160 carries one logged packet.
        static readonly Guid PktMon = new Guid("4d4f80d9-c8bd-4d73-bb5b-19c90402c5ac");
        const ushort PacketEvent = 160;
        // The event payload header: packet type (1 is Ethernet) at 14, component ID at 16 and the
        // logged length at 32, all 16-bit little-endian, with the frame from 34.
        const int PayloadHeader = 34;

        const uint RealTimeMode = 0x100, TracedGuid = 0x20000, EventRecordMode = 0x10000000, Stop = 1;
        const int LoggerNameSpace = 1024;

        readonly int componentId;
        readonly HashSet<string> locals;
        readonly object gate = new object();
        readonly Report report;
        readonly string session = "BMCKit-Live-" + System.Diagnostics.Process.GetCurrentProcess().Id;
        readonly EventRecordCallback callback;
        bool changed, disposed;
        long sessionHandle;
        ulong traceHandle;
        Thread reader;
        volatile string failure;

        public string Failure { get { return failure; } }

        public LiveCapture(int componentId, HashSet<string> localMacs)
        {
            this.componentId = componentId;
            locals = localMacs;
            report = new Report(localMacs);
            callback = AcceptEvent;
            try { Open(); }
            catch (Exception ex) { failure = ex.Message; Close(); }
        }

        /// <summary>
        /// The size of EVENT_TRACE_LOGFILEW as marshalled, which OpenTrace depends on.
        /// </summary>
        public static int NativeLogSize { get { return Marshal.SizeOf(typeof(EventTraceLogfile)); } }

        /// <summary>
        /// Returns the Ethernet frame of a packet event logged for this adapter's component, or
        /// null for other components, other media and cut-off payloads.
        /// </summary>
        public static byte[] ExtractFrame(byte[] payload, int componentId)
        {
            if (payload == null || payload.Length < PayloadHeader) return null;
            int type = payload[14] | payload[15] << 8, component = payload[16] | payload[17] << 8, length = payload[32] | payload[33] << 8;
            if (type != 1 || component != componentId || PayloadHeader + length > payload.Length) return null;
            var frame = new byte[length];
            Buffer.BlockCopy(payload, PayloadHeader, frame, 0, length);
            return frame;
        }

        /// <summary>
        /// The EVENT_RECORD callback. The record and its user data belong to ETW and are freed when
        /// this returns, so the payload is copied first.
        /// </summary>
        public void AcceptEvent(IntPtr record)
        {
            try
            {
                // EVENT_HEADER: ProviderId at 24, event ID at 40; UserDataLength at 86, then the
                // ExtendedData and UserData pointers.
                var provider = (Guid)Marshal.PtrToStructure(IntPtr.Add(record, 24), typeof(Guid));
                if (provider != PktMon || (ushort)Marshal.ReadInt16(record, 40) != PacketEvent) return;
                int length = (ushort)Marshal.ReadInt16(record, 86);
                IntPtr data = Marshal.ReadIntPtr(record, 88 + IntPtr.Size);
                if (data == IntPtr.Zero || length == 0) return;
                var payload = new byte[length];
                Marshal.Copy(data, payload, 0, length);
                var frame = ExtractFrame(payload, componentId);
                if (frame == null) return;
                lock (gate) { Decoder.Frame(frame, report); changed = true; }
            }
            catch (Exception ex) { failure = ex.Message; }
        }

        /// <summary>
        /// A copy of everything seen so far, or null when nothing arrived since the last call.
        /// </summary>
        public Report Snapshot()
        {
            lock (gate)
            {
                if (!changed) return null;
                changed = false;
                var copy = new Report(locals);
                copy.MergeSnapshot(report);
                return copy;
            }
        }

        void Open()
        {
            IntPtr properties = Properties();
            try
            {
                // A session left by an earlier run of this process ID would make StartTrace fail.
                ControlTrace(0, session, properties, Stop);
                Marshal.FreeHGlobal(properties); properties = Properties();
                int error = StartTrace(out sessionHandle, session, properties);
                if (error != 0) throw new System.ComponentModel.Win32Exception(error);
                var provider = PktMon;
                error = EnableTraceEx2(sessionHandle, ref provider, 1, 5, ulong.MaxValue, 0, 0, IntPtr.Zero);
                if (error != 0) throw new System.ComponentModel.Win32Exception(error);
            }
            finally { Marshal.FreeHGlobal(properties); }
            var log = new EventTraceLogfile { LoggerName = session, ProcessTraceMode = RealTimeMode | EventRecordMode, EventRecordCallback = callback };
            traceHandle = OpenTrace(ref log);
            if (traceHandle == (IntPtr.Size == 8 ? ulong.MaxValue : uint.MaxValue)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            reader = new Thread(() =>
            {
                // ProcessTrace returns when the session stops; only an unexpected end is a failure.
                int error = ProcessTrace(new[] { traceHandle }, 1, IntPtr.Zero, IntPtr.Zero);
                if (!disposed) failure = error != 0 ? new System.ComponentModel.Win32Exception(error).Message : L.T("实时会话已结束。", "The live session ended.");
            }) { IsBackground = true, Name = "BMCKit live capture" };
            reader.Start();
        }

        /// <summary>
        /// EVENT_TRACE_PROPERTIES for a real-time session, followed by room for the logger name.
        /// </summary>
        static IntPtr Properties()
        {
            int size = 112 + IntPtr.Size;
            IntPtr p = Marshal.AllocHGlobal(size + LoggerNameSpace);
            Marshal.Copy(new byte[size + LoggerNameSpace], 0, p, size + LoggerNameSpace);
            Marshal.WriteInt32(p, 0, size + LoggerNameSpace); // Wnode.BufferSize
            Marshal.WriteInt32(p, 40, 1); // Wnode.ClientContext: QPC timestamps
            Marshal.WriteInt32(p, 44, (int)TracedGuid); // Wnode.Flags
            Marshal.WriteInt32(p, 64, (int)RealTimeMode); // LogFileMode
            Marshal.WriteInt32(p, 112 + IntPtr.Size - 4, size); // LoggerNameOffset
            return p;
        }

        void Close()
        {
            disposed = true;
            try
            {
                if (sessionHandle != 0)
                {
                    IntPtr properties = Properties();
                    try { ControlTrace(sessionHandle, null, properties, Stop); } finally { Marshal.FreeHGlobal(properties); }
                }
                if (traceHandle != 0) CloseTrace(traceHandle);
            }
            catch (Exception) { }
            sessionHandle = 0; traceHandle = 0;
            if (reader != null && reader != Thread.CurrentThread) reader.Join(2000);
        }

        public void Dispose() { Close(); }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate void EventRecordCallback(IntPtr record);

        [StructLayout(LayoutKind.Sequential)]
        struct EventTraceHeader { public ushort Size; public ushort FieldTypeFlags; public uint Version; public uint ThreadId, ProcessId; public long TimeStamp; public Guid Guid; public uint KernelTime, UserTime; }

        [StructLayout(LayoutKind.Sequential)]
        struct EventTrace { public EventTraceHeader Header; public uint InstanceId, ParentInstanceId; public Guid ParentGuid; public IntPtr MofData; public uint MofLength, ClientContext; }

        [StructLayout(LayoutKind.Sequential)]
        struct SystemTime { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TimeZoneInformation
        {
            public int Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName;
            public SystemTime StandardDate; public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName;
            public SystemTime DaylightDate; public int DaylightBias;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TraceLogfileHeader
        {
            public uint BufferSize, Version, ProviderVersion, NumberOfProcessors; public long EndTime;
            public uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten; public Guid LogInstanceGuid;
            public IntPtr LoggerName, LogFileName; public TimeZoneInformation TimeZone;
            public long BootTime, PerfFreq, StartTime; public uint ReservedFlags, BuffersLost;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct EventTraceLogfile
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
            [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
            public long CurrentTime; public uint BuffersRead, ProcessTraceMode;
            public EventTrace CurrentEvent; public TraceLogfileHeader LogfileHeader;
            public IntPtr BufferCallback; public uint BufferSize, Filled, EventsLost;
            [MarshalAs(UnmanagedType.FunctionPtr)] public EventRecordCallback EventRecordCallback;
            public uint IsKernelTrace; public IntPtr Context;
        }

        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode)]
        static extern int StartTrace(out long handle, string name, IntPtr properties);
        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        static extern int ControlTrace(long handle, string name, IntPtr properties, uint code);
        [DllImport("advapi32.dll")]
        static extern int EnableTraceEx2(long handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, IntPtr parameters);
        [DllImport("advapi32.dll", EntryPoint = "OpenTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ulong OpenTrace(ref EventTraceLogfile log);
        [DllImport("advapi32.dll")]
        static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        static extern int CloseTrace(ulong handle);
    }
}
