// Stand-in for Prepar3D's SimConnect client: the enums, structs and received messages that
// ValvaRio uses, written from its calls.
using System;

namespace LockheedMartin.Prepar3D.SimConnect
{
    /// <summary>
    /// Only four fields here; the SimConnect struct also holds Pitch, Bank, Heading and Airspeed,
    /// so its layout differs.
    /// </summary>
    public enum SIMCONNECT_DATATYPE { INT32, INT64, FLOAT64, STRING64, STRING128, STRING256, WAYPOINT }
    public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SECOND }
    public enum SIMCONNECT_SIMOBJECT_TYPE { AIRCRAFT }
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }
    public enum SIMCONNECT_TEXT_TYPE { SCROLL_GREEN, MESSAGE_WINDOW }
    public enum SIMCONNECT_EXCEPTION : uint { LOAD_FLIGHTPLAN_FAILED = 24 }

    public struct SIMCONNECT_DATA_XYZ { public double x; public double y; public double z; }
    public struct SIMCONNECT_DATA_PBH { public double Pitch; public double Bank; public double Heading; }
    /// <summary>
    /// Empty here; the SimConnect struct carries Latitude, Longitude and Altitude.
    /// </summary>
    public struct SIMCONNECT_DATA_LATLONALT { }
    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public uint OnGround;
    }
    public struct SIMCONNECT_DATA_WAYPOINT { public double Latitude; public double Longitude; }

    public class SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID; }
    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV { public uint dwRequestID; public uint dwObjectID; }
    public class SIMCONNECT_RECV_WAYPOINT_LIST : SIMCONNECT_RECV { public SIMCONNECT_DATA_WAYPOINT[] rgData = new SIMCONNECT_DATA_WAYPOINT[0]; }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public object[] dwData;
    }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }
}
