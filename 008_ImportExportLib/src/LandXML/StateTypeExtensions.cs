namespace ImportExportLib.LandXML
{
    using LandXMLSubClasses;

    /// <summary>
    /// These are useful extension methods for the primitive C# StateType 
    /// enum
    /// </summary>
    public static class StateTypeExtensions
    {
        /// <summary>
        /// This will tell if a piece of the feature should be kept
        /// when being imported in as a map feature
        /// </summary>
        /// <param name="type">The type to check validity</param>
        /// <returns>True is the state type of the LandXML file is valid</returns>
        public static bool ShouldBeIncluded(this StateType type)
        {
            return type != StateType.Abandoned && type != StateType.Destroyed;
        }
    }
}
