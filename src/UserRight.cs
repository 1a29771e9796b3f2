using System;

namespace BelbeNo
{
    [Flags]
    /// <summary>
    /// All rights a user can have on a system
    /// </summary>
    public enum UserRight
    {
        /// <summary>
        /// User can request values of datapoints
        /// </summary>
        ReadValues = 1,
        /// <summary>
        /// User can write values to datapoints
        /// </summary>
        WriteValues = 2,
        /// <summary>
        /// User can change the configuration, for example the datapoints (not the values, for this see WritePermission) and serie/resource configuration
        /// </summary>
        ManageConfiguration = 4,
        /// <summary>
        /// User can change users
        /// </summary>
        ManageUsers = 8,
        /// <summary>
        /// User can subscribe on the service
        /// </summary>
        CanSubscribe = 16,
        MoreResources = 32,
        RetrieveUserFiles = 64,
        RetrieveGlobalFiles = 128,
        ModifyUserFiles = 256,
        ModifyGlobalFiles = 512,
        All = 65535,
    }
}
