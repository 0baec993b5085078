/*
 * Field-only classes describing playlist entries grouped by date. There is one parent/child pair
 * per source kind: SDF files with protection flag and event code, AVI entries with channel plus
 * file and event lists, and HDD entries. The Event pair has no fields yet. Child lists start empty
 * so entries can be added straight away.
 */
using System.Collections.Generic;

namespace MRPlayer
{
    class PlayListModelSDF
    {
        public string date;
        public List<PlayListModelSDFSub> subs = new List<PlayListModelSDFSub>();
    }

    class PlayListModelSDFSub
    {
        public string file;
        public bool isProtected;
        public uint timestamp;
        public string date;
        public string time;
        public int codeEvent;
    }

    class PlayListModelAVI
    {
        public string date;
        public List<PlayListModelAVISub> subs = new List<PlayListModelAVISub>();
    }

    class PlayListModelAVISub
    {
        public string date;
        public string time;
        public long timestamp;
        public int channel;

        public List<string> files = new List<string>();
        public List<string> events = new List<string>();
    }

    class PlayListModelHDD
    {
        public string date;
        public List<PlayListModelHDDSub> subs = new List<PlayListModelHDDSub>();
    }

    class PlayListModelHDDSub
    {
        public string date;
        public string time;
        public uint timestamp;
    }

    class PlayListModelEvent
    {
    }

    class PlayListModelEventSub
    {
    }
}
