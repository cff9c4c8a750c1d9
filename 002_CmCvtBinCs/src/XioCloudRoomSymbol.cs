/*
 * Models a room symbol as a chain of objects that each build their children in their constructors,
 * so a new XioCloudRoomSymbol is complete down to empty input and output dictionaries. Signals
 * enter through JoinInformation.AddSignal, which picks Inputs or Outputs by direction code, and
 * IO.AddSignal then files them by type code under their join number. JsonIgnore attributes hide
 * the routing numbers and the slot map, so the JSON shows dictionaries keyed by join number whose
 * values carry only a name.
 */
using System;
using System.Collections.Generic;

namespace CmCvtBinCs
{
    public class XioCloudRoomSymbol
    {
        public XioCloudRoom XioCloudRoom { get; set; }

        public XioCloudRoomSymbol()
        {
            XioCloudRoom = new XioCloudRoom();
        }
    }

    public class XioCloudRoom
    {
        public Symbols Symbols { get; set; }

        public XioCloudRoom()
        {
            Symbols = new Symbols();
        }
    }

    public class Symbols
    {
        public Program ProgramID { get; set; }
        public Program ProgramID2 { get; set; }
        public string Version { get; set; }

        public Symbols()
        {
            ProgramID = new Program();
            ProgramID2 = new Program();
            Version = "2.0.4";
        }
    }

    public class Program
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public JoinInformation JoinInformation { get; set; }
        /// <summary>
        /// Slots gets one default slot under key 1, but it never appears in the JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<int, Slot> Slots { get; set; }

        public Program()
        {
            JoinInformation = new JoinInformation();
            Slots = new Dictionary<int, Slot>();
            // default to the main slot
            Slots.Add(1, new Slot());
        }
    }
    public class Slot
    {
        public JoinInformation JoinInformation { get; set; }

        public Slot()
        {
            JoinInformation = new JoinInformation();
        }

    }

    public class JoinInformation
    {
        public Inputs Inputs { get; set; }
        public Outputs Outputs { get; set; }

        public JoinInformation()
        {
            Inputs = new Inputs();
            Outputs = new Outputs();
        }

        public void AddSignal(Signal signal)
        {
            // Direction 0 goes to Inputs and 1 to Outputs; any other code drops the signal without
            // error.
            switch (signal.io)
            {
                case 0: //in
                    Inputs.AddSignal(signal);
                    break;
                case 1: //out
                    Outputs.AddSignal(signal);
                    break;
            }
        }
    }
    public class Inputs : IO
    {
        public Inputs()
        {
            Digitals = new Dictionary<int, Signal>();
            Analogs = new Dictionary<int, Signal>();
            Serials = new Dictionary<int, Signal>();
        }
    }
    public class Outputs : IO
    {
        public Outputs()
        {
            Digitals = new Dictionary<int, Signal>();
            Analogs = new Dictionary<int, Signal>();
            Serials = new Dictionary<int, Signal>();
        }
    }
    /// <summary>
    /// IO does not create its dictionaries itself; Inputs and Outputs assign all three before
    /// AddSignal can be used.
    /// </summary>
    public class IO
    {
        public Dictionary<int, Signal> Digitals { get; set; }
        public Dictionary<int, Signal> Analogs { get; set; }
        public Dictionary<int, Signal> Serials { get; set; }

        public void AddSignal(Signal signal)
        {
            // Type 1 goes to Digitals, 2 to Analogs and 4 to Serials, and other codes are ignored.
            // Dictionary.Add throws if the join number is already present, so two signals with the
            // same direction, type and join stop the whole conversion.
            switch (signal.type)
            {
                case 1: //digital
                    Digitals.Add(signal.joinNumber, signal);
                    break;
                case 2: //analog
                    Analogs.Add(signal.joinNumber, signal);
                    break;
                case 4: //serial
                    Serials.Add(signal.joinNumber, signal);
                    break;
            }

        }
    }
    public class Signal
    {
        /// <summary>
        /// These three routing numbers stay out of the JSON, because the join number already shows
        /// up as the dictionary key and the other two as the containing object.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int io { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public int type { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public int joinNumber { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The array needs at least four elements, and Convert.ToInt32 throws on non-numeric text
        /// in the first three. The name is lowercased so that "Power" and "POWER" serialize the
        /// same way.
        /// </summary>
        public Signal(string[] parameters)
        {
            io = Convert.ToInt32(parameters[0]);
            type = Convert.ToInt32(parameters[1]);
            joinNumber = Convert.ToInt32(parameters[2]);
            Name = parameters[3].ToLower();
        }
    }
}
