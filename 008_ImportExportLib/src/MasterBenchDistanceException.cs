using System;

namespace ImportExportLib
{
    /// <summary>
    /// The surface lies further from the master benchmark than a Field Level II grid can reach.
    /// </summary>
    public class MasterBenchDistanceException : Exception
    {
        public MasterBenchDistanceException(string message) : base(message)
        {
        }
    }
}
