/*
 * Pairs a watershed id with a path id. It has a parameterless constructor for serializers, and
 * ToString renders the pair as "watershedId/pathId", for example 3/7.
 */
using System;

namespace MapLib
{
    [Serializable]
    public class AutoDrainLink
    {
        public AutoDrainLink()
        {
            
        }

        public AutoDrainLink(int watershedId, int pathId) : this()
        {
            WatershedId = watershedId;
            PathId = pathId;
        }
        public int WatershedId { get; set; }
        public int PathId { get; set; }

        public override string ToString()
        {
            return WatershedId.ToString() + "/" + PathId.ToString();
        }

    }
}
