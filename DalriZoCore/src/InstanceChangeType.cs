namespace DalriZoCore
{
    /// <summary>
    /// Instance change type for notify instance changed property
    /// </summary>
    public enum InstanceChangeType
    { 
        /// <summary>
        /// Nothing has changed
        /// </summary>
        None = 0,

        /// <summary>
        /// New client instance was added
        /// </summary>
        Add,

        /// <summary>
        /// Instance has been removed
        /// </summary>
        Remove,

        /// <summary>
        /// Instance name has changed
        /// </summary>
        Update
    }
}
