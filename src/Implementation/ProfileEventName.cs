/*
 * Defines small value types for naming profile events: a numeric event id, that id qualified by a
 * context value and a thread, and a dotted name split into subsystems and a final event name. The
 * two id structs override Equals and GetHashCode so they can serve as dictionary keys.
 */
using System;
using System.Linq;
using System.Text;

namespace PVD2Model.Implementation
{
    public struct ProfileEventId
    {
        public readonly UInt16 EventId;
        public ProfileEventId( UInt16 ev ) { EventId = ev; }
        public override bool Equals(object obj)
        {
            if ( obj is ProfileEventId )
            {
                ProfileEventId ev = (ProfileEventId)obj;
                return ev.EventId == this.EventId;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return EventId.GetHashCode();
        }
    }

    public struct FullProfileEventId
    {
        public readonly ProfileEventId Id;
        public readonly UInt64 Context;
        public readonly IProfileDatasetThread mThread;

        public FullProfileEventId( ProfileEventId inId, UInt64 inContext, IProfileDatasetThread inThread ) { Id = inId; Context = inContext; mThread = inThread; }
        public override bool Equals(object obj)
        {
            if ( obj is FullProfileEventId )
            {
                FullProfileEventId ev = (FullProfileEventId)obj;
                return ev.Id.Equals(this.Id) && ev.Context == this.Context && Object.Equals(ev.mThread, mThread );
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Combines the three parts by XOR. Equal ids therefore hash equally, since Equals
            // compares the same three parts.
            return Id.GetHashCode() ^ Context.GetHashCode() ^ mThread.GetHashCode();
        }
    };

    public struct ProfileEventName
    {
        public readonly string[] Subsystems;
        public readonly string Event;

        /// <summary>
        /// Stores ss as a single subsystem without splitting it on dots.
        /// </summary>
        public ProfileEventName(string ss, string evt)
        {
            Subsystems = new string[] { ss };
            Event = evt;
        }

        public ProfileEventName(string unparsedName)
        {
            // Splits on every dot: "A.B.run" gives Event "run" and Subsystems {"A", "B"}, while
            // "run" gives an empty Subsystems array. A null name throws here.
            string[] thePieces = unparsedName.Split(new char[] { '.' });
            if (thePieces.Length > 0)
            {
                Event = thePieces[thePieces.Length - 1];
                if (thePieces.Length > 1)
                    Subsystems = thePieces.Take( thePieces.Length - 1 ).ToArray();
                else
                    Subsystems = new string[0];
            }
            else
            {
                Event = "";
                Subsystems = new string[0];
            }
        }
        /// <summary>
        /// Rejoins the subsystems with dots. Unlike the join in the Event class constructor, it
        /// keeps empty pieces, so {"A", ""} gives "A.".
        /// </summary>
        public string GetSubsystemString()
        {
            if (Subsystems.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string subsys in Subsystems)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(".");
                    }
                    sb.Append(subsys);
                }
                return sb.ToString();
            }
            return "";
        }
    }
}
