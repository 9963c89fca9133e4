namespace Renmeza.Torridon.Terminal
{
    public enum UserAccesControlState { UserAccessNotSet, UserAccessSet }

    /// <summary>
    ///     The user ID a module with access control asks for
    /// </summary>
    public class UserAccesControlInfo
    {
        public string id;
        public UserAccesControlState userAccesControlState;
    }

    /// <summary>
    /// Returns the info it was given or a new one; RestComms uses the id only when the state is
    /// UserAccessSet.
    /// </summary>
    public delegate UserAccesControlInfo UserAccesControlCallback(UserAccesControlInfo Info);

    /// <summary>
    ///     Parameters for opening a connection: the callbacks that ask the user for an access-control ID
    /// </summary>
    public class OpenParameters
    {
        public UserAccesControlCallback userAccesControlNeededCallback;
        public UserAccesControlCallback userAccesControlClearedCallback;

        public OpenParameters Clone()
        {
            // Shallow copy: the clone holds the same callback delegates, so both copies call the
            // same handlers.
            return (OpenParameters)MemberwiseClone();
        }
    }
}
