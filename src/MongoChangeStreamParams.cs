namespace BaseDal
{
    /// <summary>
    /// Parameters for Mongo change streams
    /// </summary>
    public class MongoChangeStreamParams
    {        
        /// <summary>
        /// Type filter applied to .Net entity type of the collection
        /// Example: { _t: "InMemoryEntity" } or { _t: { "a": b } }
        /// </summary>
        public string TypeFilter { get; set; }
        
        /// <summary>
        /// Tells if all the document should come or only the modified data
        /// ustring "updateLookup" is awesome, but if the entity is deleted, it will return null even if the entity is not null in the db,
        /// so it is safer to put this property in false, and check myself if it is to check in the db if it exist or not, if changeType == "update"
        /// </summary>
        public bool FullDocument { get; set; }
        
        /// <summary>
        /// Extra data that identifies what is being hooked for proper handling
        /// </summary>
        public object ExtraData { get; set; }
    }
}
